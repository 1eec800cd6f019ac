/*
 * Implements the audio player, media-session and volume services for non-Windows targets without
 * doing any work. Device and session lists come back empty. Other operations either fail with
 * PlatformNotSupportedException or return results whose flags are false and whose message says the
 * feature exists only on Windows.
 */
using TaltaVio.Core;

namespace TaltaVio.Infrastructure;

public sealed class UnsupportedAudioPlayer : IAudioPlayer
{
    public Task<IReadOnlyList<AudioOutputDevice>> GetOutputDevicesAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<AudioOutputDevice>>([]);
    /// <summary>
    /// Returns a faulted task, so the error surfaces only when the task is awaited.
    /// </summary>
    public Task ValidatePlayableAsync(string filePath, CancellationToken cancellationToken = default) => Task.FromException(new PlatformNotSupportedException("A validação do decoder está disponível no alvo Windows."));
    /// <summary>
    /// The expression body throws at call time, before any task is returned.
    /// </summary>
    public Task PlayAsync(string filePath, string deviceId, CancellationToken cancellationToken = default)
        => throw new PlatformNotSupportedException("A reprodução real do MVP está disponível no alvo Windows.");
}

public sealed class NoOpMediaSessionController : IMediaSessionController
{
    public Task<IReadOnlyList<MediaSessionInfo>> GetAvailableSessionsAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<MediaSessionInfo>>([]);

    /// <summary>
    /// All flags are false and no session is named, so nothing was paused and there is nothing to
    /// restore.
    /// </summary>
    public Task<SpotifySnapshot> CaptureAndPauseSpotifyAsync(string? preferredSessionId, CancellationToken cancellationToken = default)
        => Task.FromResult(new SpotifySnapshot(false, false, false, null, "GSMTC está disponível somente no Windows."));

    public Task RestoreSpotifyAsync(SpotifySnapshot snapshot, CancellationToken cancellationToken = default) => Task.CompletedTask;
}

public sealed class UnsupportedAudioVolumeProcessor : IAudioVolumeProcessor
{
    /// <summary>
    /// Reports failure through the result instead of an exception, echoing the source path back
    /// with null in the next field.
    /// </summary>
    public Task<AudioVolumeExportResult> ExportAsync(string sourcePath, string destinationDirectory, double volumePercent, CancellationToken cancellationToken = default)
        => Task.FromResult(new AudioVolumeExportResult(sourcePath, null, false, false, "O tratamento de áudio está disponível no aplicativo para Windows."));
}
