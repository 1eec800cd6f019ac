/*
 * Picks concrete implementations of the Core service interfaces for the desktop app, and defines
 * two fallback services for systems without Windows support.
 */
using TaltaVio.Core;

namespace TaltaVio.Desktop.Services;

/// <summary>
/// Every factory here returns the Windows implementation, except the startup manager, which needs
/// the registry and is unsupported on other systems.
/// </summary>
public static class PlatformServices
{
    public static IAudioPlayer CreateAudioPlayer()
    {
        return new WindowsAudioPlayer();
    }

    public static IMediaSessionController CreateMediaSessionController()
    {
        return new WindowsMediaSessionController();
    }

    public static IAudioVolumeProcessor CreateAudioVolumeProcessor()
    {
        return new WindowsAudioVolumeProcessor();
    }

    public static IStartupManager CreateStartupManager()
    {
        return OperatingSystem.IsWindows() ? new WindowsStartupManager() : new UnsupportedStartupManager();
    }

    public static IUserNotificationService CreateUserNotificationService()
    {
        return new WindowsUserNotificationService();
    }
}

/// <summary>
/// Reports startup as always disabled; turning it off does nothing, while asking to turn it on
/// throws PlatformNotSupportedException.
/// </summary>
public sealed class UnsupportedStartupManager : IStartupManager
{
    public bool IsEnabled => false;

    public void SetEnabled(bool enabled)
    {
        if (enabled)
        {
            throw new PlatformNotSupportedException(
                "A inicialização automática é configurada somente no Windows.");
        }
    }
}

public sealed class UnsupportedUserNotificationService : IUserNotificationService
{
    /// <summary>
    /// Discards the notification and completes at once without looking at the token, so callers can
    /// await it on any system.
    /// </summary>
    public Task ShowAsync(
        string title,
        string message,
        CancellationToken cancellationToken = default)
    {
        return Task.CompletedTask;
    }
}
