/*
 * Immutable records that carry audio and media-control data: output devices, media sessions, the
 * outcome of choosing a session, and volume export results. MediaSessionInfo derives its display
 * text from its own fields.
 */
namespace TaltaVio.Core;

public sealed record AudioOutputDevice(string Id, string Name, bool IsDefault);

public sealed record MediaSessionInfo(
    string Id,
    string AppName,
    string? Title,
    string? Artist,
    bool IsPlaying,
    bool CanPause)
{
    /// <summary>
    /// A sentinel entry whose empty Id makes IsAutomatic true. Any session with an empty or null Id
    /// is treated the same way.
    /// </summary>
    public static MediaSessionInfo Automatic { get; } = new(
        Id: string.Empty,
        AppName: "Automático — usar o único player que estiver tocando",
        Title: null,
        Artist: null,
        IsPlaying: false,
        CanPause: true);

    public bool IsAutomatic => string.IsNullOrEmpty(Id);
    /// <summary>
    /// Title "Song" with a blank Artist gives "Song", and Artist "X" gives "Song — X". A blank
    /// Title falls back to the recommendation text when automatic, otherwise to the no-track text.
    /// </summary>
    public string NowPlaying => !string.IsNullOrWhiteSpace(Title)
        ? string.IsNullOrWhiteSpace(Artist) ? Title! : $"{Title} — {Artist}"
        : IsAutomatic ? "Recomendado para Spotify, YouTube e outros players" : "Nenhuma faixa informada";
    public string State => IsAutomatic
        ? "Detecção inteligente"
        : IsPlaying ? "Tocando agora" : "Pausado/inativo";
}

public sealed record MediaSessionSelection(
    MediaSessionInfo? Session,
    bool HasPlayingSession,
    bool IsAmbiguous,
    string Detail);

public sealed record AudioVolumeExportResult(
    string SourcePath,
    string DestinationPath,
    bool Success,
    bool ClippingLimited,
    string? Error = null);
