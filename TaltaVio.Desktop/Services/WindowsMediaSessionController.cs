/*
 * Lists the Windows global media sessions, pauses one chosen session and later resumes it. Each
 * public method requests the session manager again, so the class keeps no state between calls.
 * DescribeAsync turns every live session into a MediaSessionInfo with a friendly app name and
 * trimmed metadata. Capture passes those descriptions to MediaSessionSelectionPolicy, maps the
 * choice back to its live session by AppUserModelId, and confirms the pause by polling. Restore
 * finds that session again through the id stored in the snapshot.
 */
using Windows.Media.Control;
using TaltaVio.Core;

namespace TaltaVio.Desktop.Services;

public sealed class WindowsMediaSessionController : IMediaSessionController
{
    public async Task<IReadOnlyList<MediaSessionInfo>> GetAvailableSessionsAsync(
        CancellationToken cancellationToken = default)
    {
        var manager = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
        var sessions = manager.GetSessions().ToArray();
        // The descriptions run concurrently, and Task.WhenAll returns them in the same order as
        // the sessions array.
        var tasks = sessions.Select(session => DescribeAsync(session, cancellationToken));
        var described = await Task.WhenAll(tasks);

        // Entries whose ids differ only in case collapse into one, and a playing entry wins. For
        // example, a paused "spotify.exe" and a playing "Spotify.exe" yield the playing one. The
        // list then puts playing sessions first, sorted by app name.
        return described
            .GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase)
            .Select(x => x.OrderByDescending(item => item.IsPlaying).First())
            .OrderByDescending(x => x.IsPlaying)
            .ThenBy(x => x.AppName)
            .ToArray();
    }

    public async Task<SpotifySnapshot> CaptureAndPauseSpotifyAsync(
        string? preferredSessionId,
        CancellationToken cancellationToken = default)
    {
        var manager = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
        var sessions = manager.GetSessions().ToArray();
        var described = await Task.WhenAll(sessions.Select(session => DescribeAsync(session, cancellationToken)));
        var selection = MediaSessionSelectionPolicy.Select(described, preferredSessionId);

        if (selection.IsAmbiguous)
            return new SpotifySnapshot(true, true, false, null, selection.Detail);

        if (selection.Session is null)
            return new SpotifySnapshot(false, false, false, null, selection.Detail);

        // Maps the chosen description back to its live session object, matching ids with the same
        // case-insensitive rule as the grouping.
        var selected = sessions.First(session =>
            string.Equals(session.SourceAppUserModelId, selection.Session.Id, StringComparison.OrdinalIgnoreCase));
        var info = selected.GetPlaybackInfo();
        // A session that is not playing needs no pause, so it returns without pausing anything and
        // without waiting.
        if (info.PlaybackStatus != GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing)
            return new SpotifySnapshot(true, false, false, selected.SourceAppUserModelId, selection.Detail);

        // Checks whether the player accepts a pause before sending one, so the message can say it
        // cannot be paused instead of reporting a refused command.
        if (!info.Controls.IsPauseEnabled)
            return new SpotifySnapshot(true, true, false, selected.SourceAppUserModelId,
                selection.Session.AppName + " está tocando, mas não permite pausa pelos controles de mídia do Windows.");

        var paused = await selected.TryPauseAsync();
        if (!paused)
            return new SpotifySnapshot(true, true, false, selected.SourceAppUserModelId,
                selection.Session.AppName + " recusou o comando de pausa.");

        // Ten polls 100 ms apart give the one-second window named in the message below; change
        // both together. Pause was already sent, so the polls ignore cancellation and the caller
        // gets the snapshot it needs to resume the player.
        for (var attempt = 0; attempt < 10; attempt++)
        {
            // Returns as soon as the player reports Paused, so a fast player ends the loop on its
            // first check.
            if (selected.GetPlaybackInfo().PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused)
                return new SpotifySnapshot(true, true, true, selected.SourceAppUserModelId, selection.Detail);
            await Task.Delay(100, CancellationToken.None);
        }

        // The player may still pause after this point, but the snapshot reports the pause as
        // unconfirmed.
        return new SpotifySnapshot(true, true, false, selected.SourceAppUserModelId,
            selection.Session.AppName + " não confirmou o estado pausado em 1 segundo.");
    }

    public async Task RestoreSpotifyAsync(SpotifySnapshot snapshot, CancellationToken cancellationToken = default)
    {
        // Resumes only a session this app paused and whose id it recorded; any other snapshot
        // returns without action.
        if (!snapshot.PausedByApp || snapshot.SessionId is null)
            return;

        var manager = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
        // Twenty-four attempts 250 ms apart give the six seconds named in the final message, so
        // change both together.
        const int maxAttempts = 24;
        string lastObservedState = "sessão ainda não localizada";
        string? lastCommandError = null;

        for (var attempt = 0; attempt < maxAttempts; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Sessions are fetched again on each pass because a player can drop its session
            // briefly and publish it again.
            var session = manager.GetSessions().FirstOrDefault(x =>
                string.Equals(x.SourceAppUserModelId, snapshot.SessionId, StringComparison.OrdinalIgnoreCase));

            if (session is null)
            {
                lastObservedState = "sessão temporariamente ausente";
                await Task.Delay(250, cancellationToken);
                continue;
            }

            var info = session.GetPlaybackInfo();
            lastObservedState = info.PlaybackStatus.ToString();

            // Counts as success even if the user resumed the player before this pass.
            if (info.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing)
                return;

            // A failed Play is recorded instead of thrown, so the remaining attempts still run;
            // GetBaseException unwraps the inner cause.
            try
            {
                var accepted = await session.TryPlayAsync();
                // An accepted command clears an earlier error, so the final message reports only
                // the latest response.
                lastCommandError = accepted ? null : "o comando Play foi recusado";
            }
            catch (Exception ex)
            {
                lastCommandError = ex.GetBaseException().Message;
            }

            // Unlike the pause polling, this wait honours cancellation because nothing has been
            // changed yet that would need undoing.
            await Task.Delay(250, cancellationToken);
        }

        throw new InvalidOperationException(
            $"O player não confirmou a retomada em 6 segundos. Último estado: {lastObservedState}." +
            (lastCommandError is null ? string.Empty : $" Última resposta: {lastCommandError}."));
    }

    private static async Task<MediaSessionInfo> DescribeAsync(
        GlobalSystemMediaTransportControlsSession session,
        CancellationToken cancellationToken)
    {
        // Stops before any call into the media session when the caller has already cancelled.
        cancellationToken.ThrowIfCancellationRequested();
        string? title = null;
        string? artist = null;

        try
        {
            var media = await session.TryGetMediaPropertiesAsync();
            title = NullIfBlank(media?.Title);
            artist = NullIfBlank(media?.Artist);
        }
        catch
        {
            // Alguns players publicam a sessão antes de ter metadados prontos.
        }

        // Playback status and pause capability are read even when reading the metadata failed.
        var playback = session.GetPlaybackInfo();
        return new MediaSessionInfo(
            session.SourceAppUserModelId,
            FriendlyAppName(session.SourceAppUserModelId),
            title,
            artist,
            playback.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing,
            playback.Controls.IsPauseEnabled);
    }

    /// <summary>
    /// Checks run in order and the first substring match wins. An unmatched id falls back to its
    /// file name without extension, so "C:\Apps\player.exe" becomes "player". The whole id is used
    /// when that is blank.
    /// </summary>
    private static string FriendlyAppName(string id)
    {
        if (id.Contains("Spotify", StringComparison.OrdinalIgnoreCase)) return "Spotify";
        if (id.Contains("chrome", StringComparison.OrdinalIgnoreCase)) return "Google Chrome — YouTube ou outra mídia";
        if (id.Contains("msedge", StringComparison.OrdinalIgnoreCase)) return "Microsoft Edge — YouTube ou outra mídia";
        if (id.Contains("firefox", StringComparison.OrdinalIgnoreCase)) return "Firefox — YouTube ou outra mídia";
        if (id.Contains("vlc", StringComparison.OrdinalIgnoreCase)) return "VLC Media Player";
        if (id.Contains("musicbee", StringComparison.OrdinalIgnoreCase)) return "MusicBee";
        if (id.Contains("itunes", StringComparison.OrdinalIgnoreCase)) return "Apple iTunes";
        if (id.Contains("deezer", StringComparison.OrdinalIgnoreCase)) return "Deezer";
        if (id.Contains("tidal", StringComparison.OrdinalIgnoreCase)) return "TIDAL";
        if (id.Contains("aimp", StringComparison.OrdinalIgnoreCase)) return "AIMP";

        var shortName = Path.GetFileNameWithoutExtension(id);
        return string.IsNullOrWhiteSpace(shortName) ? id : shortName;
    }

    /// <summary>
    /// Whitespace-only text becomes null, and other text comes back trimmed.
    /// </summary>
    private static string? NullIfBlank(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
