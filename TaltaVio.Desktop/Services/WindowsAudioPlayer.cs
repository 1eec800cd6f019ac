/*
 * Puts NAudio's WASAPI output and Media Foundation reader behind the player interface. One method
 * lists the active render endpoints, one opens a file only to check that it has a positive
 * duration, and PlayAsync plays a file to its end. The two query methods run on the thread pool,
 * and each call creates and disposes its own enumerator, device and reader, so calls share no
 * state.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using TaltaVio.Core;

namespace TaltaVio.Desktop.Services;

/// <summary>
/// Plays through WASAPI in shared mode, decoding with Media Foundation, so WAV and MP3 both play on
/// the chosen render endpoint or the system default.
/// </summary>
public sealed class WindowsAudioPlayer : IAudioPlayer
{
    public Task<IReadOnlyList<AudioOutputDevice>> GetOutputDevicesAsync(CancellationToken cancellationToken = default)
        => Task.Run<IReadOnlyList<AudioOutputDevice>>(() =>
        {
            using var enumerator = new MMDeviceEnumerator();
            // Without a default render endpoint there is nothing to compare ids against, so an
            // empty list is returned before GetDefaultAudioEndpoint is called.
            if (!enumerator.HasDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)) return [];
            using var defaultDevice = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            return enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active)
                .Select(device => { using (device) return new AudioOutputDevice(device.ID, device.FriendlyName, device.ID == defaultDevice.ID); })
                .ToArray();
        }, cancellationToken);

    public Task ValidatePlayableAsync(string filePath, CancellationToken cancellationToken = default)
        => Task.Run(() =>
        {
            using var reader = new MediaFoundationReader(filePath);
            if (reader.TotalTime <= TimeSpan.Zero) throw new InvalidDataException("O áudio não possui conteúdo reproduzível.");
        }, cancellationToken);

    /// <summary>
    /// Completes when the file has played to its end; cancellation stops the output and surfaces as
    /// OperationCanceledException.
    /// </summary>
    public async Task PlayAsync(string filePath, string? deviceId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var enumerator = new MMDeviceEnumerator();
        using var device = deviceId is null
            ? enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)
            : enumerator.GetDevice(deviceId);
        using var reader = new MediaFoundationReader(filePath);
        using var output = new WasapiOut(device, AudioClientShareMode.Shared, true, 200);
        // RunContinuationsAsynchronously keeps the code after the await from running inline inside
        // the PlaybackStopped handler on NAudio's playback thread.
        var stopped = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        output.PlaybackStopped += (_, e) =>
        {
            if (e.Exception is null) stopped.TrySetResult();
            else stopped.TrySetException(e.Exception);
        };
        output.Init(reader);
        // Cancelling calls Stop, which raises PlaybackStopped and completes the wait normally; the
        // check after this block then turns that stop into OperationCanceledException.
        using (cancellationToken.Register(output.Stop))
        {
            output.Play();
            await stopped.Task;
        }
        cancellationToken.ThrowIfCancellationRequested();
    }
}
