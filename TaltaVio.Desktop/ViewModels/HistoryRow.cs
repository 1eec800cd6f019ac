/*
 * Wraps a playback history entry and its audio name, and builds the display strings for a list
 * row: a local timestamp, a one-line summary and a detail text.
 */
using TaltaVio.Core;

namespace TaltaVio.Desktop.ViewModels;

public sealed record HistoryRow(
    PlaybackHistoryEntry Entry,
    string AudioName)
{
    /// <summary>
    /// Converts the stored UTC start time to local time, shown day-first with seconds.
    /// </summary>
    public string When => Entry.StartedAtUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss");
    public string Summary => $"{When} · {AudioName} · {ResultName(Entry.Result)}";
    /// <summary>
    /// An explicit detail takes precedence; otherwise the text depends on whether the app paused
    /// the player.
    /// </summary>
    public string Detail => Entry.Detail ?? (Entry.SpotifyPausedByApp
        ? "Player pausado e retomado pelo aplicativo."
        : "Sem observações.");
    /// <summary>
    /// Any result without a label here falls back to its enum name.
    /// </summary>
    private static string ResultName(PlaybackResult result) => result switch
    {
        PlaybackResult.Completed => "Concluído",
        PlaybackResult.SkippedConflict => "Ignorado por conflito",
        PlaybackResult.MissedWhileSuspended => "Perdido durante suspensão",
        PlaybackResult.FileUnavailable => "Arquivo indisponível",
        PlaybackResult.AudioDeviceUnavailable => "Saída de áudio indisponível",
        PlaybackResult.SpotifyPauseFailed => "Falha ao pausar player",
        PlaybackResult.PlaybackFailed => "Falha na reprodução",
        PlaybackResult.Interrupted => "Interrompido",
        PlaybackResult.Cancelled => "Cancelado",
        _ => result.ToString()
    };
}
