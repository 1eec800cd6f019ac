// Stands in for Windows here: the media-session manager of Windows.Media.Control and the music
// players behind it. The sessions live in the JSON file named by TALTAVIO_STANDIN_MEDIA_SESSIONS,
// an array of { "id", "title", "artist", "status": "Playing" | "Paused", "canPause" }; pause and
// play rewrite that file. No file means no sessions.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Windows.Media.Control;

public enum GlobalSystemMediaTransportControlsSessionPlaybackStatus { Closed, Opened, Changing, Stopped, Playing, Paused }

public sealed class GlobalSystemMediaTransportControlsSessionManager
{
    private static readonly object FileLock = new();
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

    public static Task<GlobalSystemMediaTransportControlsSessionManager> RequestAsync() => Task.FromResult(new GlobalSystemMediaTransportControlsSessionManager());

    public IReadOnlyList<GlobalSystemMediaTransportControlsSession> GetSessions()
        => Read().Select(x => new GlobalSystemMediaTransportControlsSession(x.Id)).ToArray();

    internal static List<PlayerEntry> Read()
    {
        var path = Environment.GetEnvironmentVariable("TALTAVIO_STANDIN_MEDIA_SESSIONS");
        lock (FileLock)
            return string.IsNullOrEmpty(path) || !File.Exists(path) ? [] : JsonSerializer.Deserialize<List<PlayerEntry>>(File.ReadAllText(path), Json) ?? [];
    }

    internal static bool SetStatus(string id, GlobalSystemMediaTransportControlsSessionPlaybackStatus status)
    {
        var path = Environment.GetEnvironmentVariable("TALTAVIO_STANDIN_MEDIA_SESSIONS")!;
        lock (FileLock)
        {
            var players = Read();
            var player = players.FirstOrDefault(x => x.Id == id);
            if (player is null || (status == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused && !player.CanPause)) return false;
            player.Status = status;
            File.WriteAllText(path, JsonSerializer.Serialize(players, Json));
            return true;
        }
    }

    internal sealed class PlayerEntry
    {
        public string Id { get; set; } = string.Empty;
        public string? Title { get; set; }
        public string? Artist { get; set; }
        public GlobalSystemMediaTransportControlsSessionPlaybackStatus Status { get; set; }
        public bool CanPause { get; set; } = true;
    }
}

public sealed class GlobalSystemMediaTransportControlsSession(string id)
{
    public string SourceAppUserModelId { get; } = id;

    private GlobalSystemMediaTransportControlsSessionManager.PlayerEntry? Current
        => GlobalSystemMediaTransportControlsSessionManager.Read().FirstOrDefault(x => x.Id == SourceAppUserModelId);

    /// <summary>
    /// Each call rereads the file, and the result carries only the status and the pause flag; the
    /// Windows info also reports other controls, such as play and next, and fields such as the
    /// playback type and rate.
    /// </summary>
    public GlobalSystemMediaTransportControlsSessionPlaybackInfo GetPlaybackInfo()
    {
        var current = Current;
        return new(current?.Status ?? GlobalSystemMediaTransportControlsSessionPlaybackStatus.Closed, new(current?.CanPause ?? false));
    }

    public Task<GlobalSystemMediaTransportControlsSessionMediaProperties> TryGetMediaPropertiesAsync()
        => Task.FromResult(new GlobalSystemMediaTransportControlsSessionMediaProperties(Current?.Title ?? string.Empty, Current?.Artist ?? string.Empty));

    public Task<bool> TryPauseAsync() => Task.FromResult(GlobalSystemMediaTransportControlsSessionManager.SetStatus(SourceAppUserModelId, GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused));

    public Task<bool> TryPlayAsync() => Task.FromResult(GlobalSystemMediaTransportControlsSessionManager.SetStatus(SourceAppUserModelId, GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing));
}

public sealed record GlobalSystemMediaTransportControlsSessionPlaybackInfo(
    GlobalSystemMediaTransportControlsSessionPlaybackStatus PlaybackStatus,
    GlobalSystemMediaTransportControlsSessionPlaybackControls Controls);

public sealed record GlobalSystemMediaTransportControlsSessionPlaybackControls(bool IsPauseEnabled);

public sealed record GlobalSystemMediaTransportControlsSessionMediaProperties(string Title, string Artist);
