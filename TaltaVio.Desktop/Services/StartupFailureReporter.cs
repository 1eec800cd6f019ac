using System.Runtime.InteropServices;

namespace TaltaVio.Desktop.Services;

/// <summary>
/// Mostra uma mensagem objetiva quando a janela principal não consegue iniciar.
/// A aplicação normal continua usando os diálogos do Avalonia; esta classe é usada
/// somente como última rede de segurança antes do processo ser encerrado.
/// </summary>
internal static class StartupFailureReporter
{
    public static void Report(Exception exception)
    {
        var logPath = WriteLog(exception);
        // The innermost exception is shown because wrapper messages hide the real cause.
        var cause = exception.GetBaseException().Message;
        var message =
            "O TALTAVIO não pôde iniciar.\n\n" +
            $"Motivo: {cause}\n\n" +
            $"Detalhes técnicos foram gravados em:\n{logPath}";

        // No owner window is passed, since the main window may never have been created.
        MessageBoxW(IntPtr.Zero, message, "TALTAVIO — erro ao iniciar", 0x00000010);
    }

    public static string WriteLog(Exception exception)
    {
        // The file is always appended to, so earlier failures are kept.
        var logPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TALTAVIO",
            "logs",
            "startup-failure.log");

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
            File.AppendAllText(
                logPath,
                $"[{DateTimeOffset.Now:O}] {exception}{Environment.NewLine}{Environment.NewLine}");
        }
        catch
        {
            // Se o log não puder ser gravado, o caminho ainda é exibido para facilitar o diagnóstico.
        }

        // The path is returned even when writing failed, so the message can still point to it.
        return logPath;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(nint hWnd, string text, string caption, uint type);
}
