using Microsoft.Toolkit.Uwp.Notifications;
using TaltaVio.Core;

namespace TaltaVio.Desktop.Services;

/// <summary>
/// Shows a Windows toast with the title on the first line and the message below it.
/// </summary>
public sealed class WindowsUserNotificationService : IUserNotificationService
{
    public Task ShowAsync(string title, string message, CancellationToken cancellationToken = default)
    {
        new ToastContentBuilder().AddText(title).AddText(message).Show();
        return Task.CompletedTask;
    }
}
