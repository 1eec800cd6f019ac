/*
 * Immutable record for holiday audio playback: asset, start and end times, interval minutes,
 * priority and flags.
 */
namespace TaltaVio.Core;

public sealed record HolidayScheduleTemplate(
    Guid Id,
    string Name,
    Guid AudioAssetId,
    TimeOnly StartTime,
    TimeOnly EndTime,
    int IntervalMinutes,
    int Priority,
    bool ResumePlayerAfterPlayback,
    bool IsEnabled,
    DateTimeOffset CreatedAtUtc);
