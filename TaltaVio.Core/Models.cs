/*
 * Immutable records for imported audio files, weekly play times, app settings, playback history
 * and Spotify state. A DueOccurrence bundles one schedule with its audio asset and target time,
 * while schedules and history entries refer to assets only by Guid.
 */
namespace TaltaVio.Core;

public sealed record AudioAsset(
    Guid Id,
    string DisplayName,
    string ManagedFileName,
    string Sha256,
    long SizeBytes,
    TimeSpan Duration,
    DateTimeOffset ImportedAtUtc,
    bool IsValid);

/// <summary>
/// Grouping is optional: with ConfigurationId left null, a schedule with Id X is grouped under X,
/// and Spotify resume stays on unless set false.
/// </summary>
public sealed record WeeklySchedule(
    Guid Id,
    Guid AudioAssetId,
    DayOfWeek DayOfWeek,
    TimeOnly LocalTime,
    bool IsEnabled,
    int Priority,
    DateTimeOffset CreatedAtUtc,
    Guid? ConfigurationId = null,
    bool ResumeSpotifyAfterPlayback = true)
{
    /// <summary>
    /// Rows saved before configurations existed have no group id and stand alone under their own
    /// id, as the schema migration fills them.
    /// </summary>
    public Guid EffectiveConfigurationId => ConfigurationId ?? Id;
}

public sealed record PlaybackHistoryEntry(
    Guid Id,
    Guid? ScheduleId,
    Guid AudioAssetId,
    DateTimeOffset ScheduledForUtc,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset? FinishedAtUtc,
    PlaybackResult Result,
    bool SpotifyWasPlaying,
    bool SpotifyPausedByApp,
    string? SpotifySessionId,
    string? AudioDeviceId,
    string? Detail);

/// <summary>
/// Calling new AppSettings() gives announcements on, no autostart, a five-minute missed-event grace
/// and following the default audio device.
/// </summary>
public sealed record AppSettings(
    bool AnnouncementsEnabled = true,
    bool StartWithWindows = false,
    int MissedEventGraceMinutes = 5,
    string? AudioDeviceId = null,
    bool FollowDefaultAudioDevice = true,
    string? SpotifySessionId = null,
    bool PlayWhenSpotifyPauseFails = false);

public sealed record DueOccurrence(
    WeeklySchedule Schedule,
    AudioAsset Audio,
    DateTimeOffset ScheduledForUtc,
    bool IsLate);

/// <summary>
/// Only Detail is optional and defaults to null; the other four values must be given.
/// </summary>
public sealed record SpotifySnapshot(
    bool SessionFound,
    bool WasPlaying,
    bool PausedByApp,
    string? SessionId,
    string? Detail = null);
