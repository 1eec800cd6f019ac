// Stands in for Windows here: the toast builder of Microsoft.Toolkit.Uwp.Notifications. Show()
// writes the texts to standard output and appends them to the file named by
// TALTAVIO_STANDIN_NOTIFICATIONS.
namespace Microsoft.Toolkit.Uwp.Notifications;

public sealed class ToastContentBuilder
{
    private readonly List<string> _texts = [];

    public ToastContentBuilder AddText(string text)
    {
        _texts.Add(text);
        return this;
    }

    public void Show()
    {
        var line = $"[{DateTimeOffset.Now:O}] {string.Join(" | ", _texts)}";
        Console.WriteLine("Notificação: " + line);
        var path = Environment.GetEnvironmentVariable("TALTAVIO_STANDIN_NOTIFICATIONS");
        if (!string.IsNullOrWhiteSpace(path)) File.AppendAllText(path, line + Environment.NewLine);
    }
}
