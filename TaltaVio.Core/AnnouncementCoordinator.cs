/*
 * Runs one scheduled announcement and records it in playback history. ExecuteAsync lets one run
 * through at a time, validates the file and output device, pauses the music player, plays the
 * file, then resumes the player or leaves it paused. Failures in validation, in the pause check
 * and in playback all end in the local FinishAsync, which stamps the end time and saves the final
 * entry.
 */
namespace TaltaVio.Core;

public sealed class AnnouncementCoordinator
{
    private readonly IRadioRepository repository;
    private readonly IAudioLibrary audioLibrary;
    private readonly IAudioPlayer audioPlayer;
    private readonly IMediaSessionController mediaSessions;
    private readonly IClock clock;
    /// <summary>
    /// Count of one, taken with a zero timeout, so a run that overlaps a playback is recorded as
    /// SkippedConflict at once instead of waiting.
    /// </summary>
    private readonly SemaphoreSlim _singlePlayback = new(1, 1);

    public AnnouncementCoordinator(IRadioRepository repository, IAudioLibrary audioLibrary, IAudioPlayer audioPlayer, IMediaSessionController mediaSessions, IClock clock)
    {
        this.repository = repository;
        this.audioLibrary = audioLibrary;
        this.audioPlayer = audioPlayer;
        this.mediaSessions = mediaSessions;
        this.clock = clock;
    }

    public async Task<PlaybackHistoryEntry> ExecuteAsync(DueOccurrence occurrence, AppSettings settings, CancellationToken cancellationToken = default)
    {
        var started = clock.UtcNow;
        var historyId = Guid.NewGuid();
        // All-false snapshot with no session, so entries saved before the capture, such as
        // validation failures, report no player playing or paused; FinishAsync reads this variable
        // when it runs.
        SpotifySnapshot spotify = new(false, false, false, null, null);
        PlaybackResult result = PlaybackResult.Running;
        string? detail = null;

        // With an already cancelled token, WaitAsync throws instead of returning false, and no
        // entry is saved.
        if (!await _singlePlayback.WaitAsync(0, cancellationToken))
        {
            // The gate was not taken, so this path returns before the try whose finally releases
            // it; a release here would push the count past its maximum of one.
            var skipped = new PlaybackHistoryEntry(historyId, occurrence.Schedule.Id, occurrence.Audio.Id, occurrence.ScheduledForUtc, started, null, PlaybackResult.SkippedConflict, false, false, null, settings.AudioDeviceId, "Outro aviso já estava em reprodução.");
            await repository.SaveHistoryAsync(skipped, cancellationToken);
            return skipped;
        }

        try
        {
            // Failures here come before the music player is touched. Any exception other than
            // AudioDeviceUnavailableException, cancellation included, is recorded as
            // FileUnavailable.
            try
            {
                await audioLibrary.ValidateAsync(occurrence.Audio, cancellationToken);
                var audioPath = audioLibrary.ResolvePath(occurrence.Audio);
                await audioPlayer.ValidatePlayableAsync(audioPath, cancellationToken);
                var outputDevices = await audioPlayer.GetOutputDevicesAsync(cancellationToken);
                if (outputDevices.Count == 0)
                    throw new AudioDeviceUnavailableException("Nenhuma saída de áudio ativa foi encontrada.");
                // With a fixed device, its id must be among the active outputs: for id "A" and
                // outputs B and C, All returns true and the run fails; a null id fails too.
                if (!settings.FollowDefaultAudioDevice
                    && (settings.AudioDeviceId is null
                        || outputDevices.All(x => x.Id != settings.AudioDeviceId)))
                    throw new AudioDeviceUnavailableException("A saída de áudio configurada não está disponível.");
            }
            catch (AudioDeviceUnavailableException ex)
            {
                result = PlaybackResult.AudioDeviceUnavailable;
                detail = ex.Message;
                return await FinishAsync(result, detail);
            }
            catch (Exception ex)
            {
                result = PlaybackResult.FileUnavailable; detail = ex.Message;
                return await FinishAsync(result, detail);
            }

            // Pausing comes after validation, so a run that cannot play never interrupts the
            // music. An exception here is not caught; it propagates after the gate is released,
            // with no entry saved.
            spotify = await mediaSessions.CaptureAndPauseSpotifyAsync(settings.SpotifySessionId, cancellationToken);
            // Stops only when music was playing, the app could not pause it, and settings forbid
            // playing over it.
            if (spotify.WasPlaying && !spotify.PausedByApp && !settings.PlayWhenSpotifyPauseFails)
            {
                result = PlaybackResult.SpotifyPauseFailed;
                detail = spotify.Detail ?? "O player de música estava tocando, mas não pôde ser pausado com segurança.";
                return await FinishAsync(result, detail);
            }

            try
            {
                try
                {
                    // Saved before playback, inside the try so that a cancelled token or a failed
                    // save still resumes the paused player; FinishAsync later saves the final entry
                    // under the same historyId.
                    var running = new PlaybackHistoryEntry(historyId, occurrence.Schedule.Id, occurrence.Audio.Id, occurrence.ScheduledForUtc, started, null, PlaybackResult.Running, spotify.WasPlaying, spotify.PausedByApp, spotify.SessionId, settings.AudioDeviceId, spotify.Detail);
                    await repository.SaveHistoryAsync(running, cancellationToken);
                    await audioPlayer.PlayAsync(
                        audioLibrary.ResolvePath(occurrence.Audio),
                        settings.FollowDefaultAudioDevice ? null : settings.AudioDeviceId,
                        cancellationToken);
                    // Set only when PlayAsync returns normally; cancellation counts as Cancelled
                    // only if this caller's token is cancelled, and any other exception becomes
                    // PlaybackFailed.
                    result = PlaybackResult.Completed;
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                { result = PlaybackResult.Cancelled; detail = "Reprodução cancelada."; }
                catch (Exception ex)
                { result = PlaybackResult.PlaybackFailed; detail = ex.Message; }
            }
            finally
            {
                // The player stays paused only when the app paused it, the schedule opts out of
                // resuming and playback completed; failed or cancelled runs still resume it.
                if (spotify.PausedByApp && !occurrence.Schedule.ResumeSpotifyAfterPlayback && result == PlaybackResult.Completed)
                {
                    detail = string.Join(" ", new[] { detail, "O player permaneceu pausado conforme definido nesta programação." }.Where(x => !string.IsNullOrWhiteSpace(x)));
                }
                else
                {
                    if (spotify.PausedByApp)
                    {
                        try
                        {
                            // CancellationToken.None lets the restore run after cancellation; a
                            // restore failure is appended to the detail, not thrown, so the final
                            // entry is still saved.
                            await mediaSessions.RestoreSpotifyAsync(spotify, CancellationToken.None);
                            detail = string.Join(" ", new[] { detail, "Player retomado e confirmado após o aviso." }.Where(x => !string.IsNullOrWhiteSpace(x)));
                        }
                        catch (Exception ex)
                        { detail = string.Join(" ", new[] { detail, "Falha ao retomar o player: " + ex.Message }.Where(x => !string.IsNullOrWhiteSpace(x))); }
                    }
                }
            }

            return await FinishAsync(result, detail);
        }
        finally { _singlePlayback.Release(); }

        // Saves without the caller's token, so the final entry is written even after cancellation.
        async Task<PlaybackHistoryEntry> FinishAsync(PlaybackResult playbackResult, string? message)
        {
            var finished = new PlaybackHistoryEntry(historyId, occurrence.Schedule.Id, occurrence.Audio.Id, occurrence.ScheduledForUtc, started, clock.UtcNow, playbackResult, spotify.WasPlaying, spotify.PausedByApp, spotify.SessionId, settings.AudioDeviceId, message);
            await repository.SaveHistoryAsync(finished);
            return finished;
        }
    }
}

/// <summary>
/// Lets validation tell a device problem apart from file problems.
/// </summary>
public sealed class AudioDeviceUnavailableException : Exception
{
    public AudioDeviceUnavailableException(string message) : base(message) { }
}
