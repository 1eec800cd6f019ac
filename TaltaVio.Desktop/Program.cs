/*
 * Entry point. On Windows it allows only one running instance before starting Avalonia. Exceptions
 * escaping startup are reported through a native message box and a log, and the process returns 1.
 */
using Avalonia;
using TaltaVio.Desktop.Services;

namespace TaltaVio.Desktop;

sealed class Program
{
    internal static SingleInstanceCoordinator? SingleInstance { get; private set; }

    [STAThread]
    public static int Main(string[] args)
    {
        // A duplicate launch exits with 0. Unless it was started with --tray (case-insensitive),
        // it first asks the running instance to show its window, so a background autostart stays
        // silent.
        if (OperatingSystem.IsWindows())
        {
            SingleInstance = SingleInstanceCoordinator.TryAcquire();
            if (SingleInstance is null)
            {
                if (!args.Contains("--tray", StringComparer.OrdinalIgnoreCase))
                    SingleInstanceCoordinator.NotifyExistingInstance();
                return 0;
            }
        }

        try
        {
            return BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
        }
        catch (Exception exception)
        {
            StartupFailureReporter.Report(exception);
            return 1;
        }
        finally
        {
            // Runs after the app ends or fails, disposing the coordinator and clearing the static.
            SingleInstance?.Dispose();
            SingleInstance = null;
        }
    }

    // Avalonia configuration, used by both runtime entry-point and Designer
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
