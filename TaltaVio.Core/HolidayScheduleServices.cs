/*
 * Turns holiday schedule templates that are assigned to local dates into playback occurrences due
 * inside a UTC window. RecurrenceTimeBuilder expands a start time, end time and interval into
 * times of day. HolidayScheduleEvaluator keeps only enabled assignments, enabled templates and
 * valid audio, then converts each local time to UTC in the given zone. Each match is wrapped in a
 * synthetic WeeklySchedule whose id is derived from the assignment and the time, so the same
 * occurrence gets the same id on every call.
 */
using System.Security.Cryptography;
using System.Text;

namespace TaltaVio.Core;

public static class RecurrenceTimeBuilder
{
    public static IReadOnlyList<TimeOnly> Build(TimeOnly start, TimeOnly end, int intervalMinutes)
    {
        if (intervalMinutes < 0) throw new ArgumentOutOfRangeException(nameof(intervalMinutes), "O intervalo não pode ser negativo.");
        if (intervalMinutes > 0 && end < start) throw new ArgumentException("O horário final deve ser igual ou posterior ao horário inicial.", nameof(end));
        List<TimeOnly> times = [start];
        if (intervalMinutes == 0) return times;
        // The check next > start ends the loop when adding minutes wraps past midnight. For
        // example, start 22:00, end 23:59 and interval 60 add 23:00, then 00:00 fails the check
        // and the loop stops. An interval of 0 returns only start, even when end is before start.
        for (TimeOnly next = start.AddMinutes(intervalMinutes); next > start && next <= end; next = next.AddMinutes(intervalMinutes)) times.Add(next);
        return times;
    }
}

public sealed class HolidayScheduleEvaluator
{
    public IReadOnlyList<DueOccurrence> FindDue(DateTimeOffset windowStartUtc, DateTimeOffset nowUtc, IEnumerable<HolidayAssignment> assignments,
        IReadOnlyDictionary<Guid, HolidayScheduleTemplate> templates, IReadOnlyDictionary<Guid, AudioAsset> audio, TimeZoneInfo timeZone, TimeSpan grace)
    {
        if (windowStartUtc > nowUtc) throw new ArgumentException("O início da janela deve ser anterior ao fim.", nameof(windowStartUtc));
        // The window is first reduced to local calendar dates to select assignments. The exact
        // bounds are checked later in UTC.
        DateOnly localStart = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(windowStartUtc, timeZone).Date);
        DateOnly localEnd = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(nowUtc, timeZone).Date);
        List<DueOccurrence> due = [];

        foreach (HolidayAssignment assignment in assignments.Where(x => x.IsEnabled && x.LocalDate >= localStart && x.LocalDate <= localEnd))
        {
            if (!templates.TryGetValue(assignment.TemplateId, out HolidayScheduleTemplate? template) || !template.IsEnabled) continue;
            if (!audio.TryGetValue(template.AudioAssetId, out AudioAsset? asset) || !asset.IsValid) continue;
            foreach (TimeOnly time in RecurrenceTimeBuilder.Build(template.StartTime, template.EndTime, template.IntervalMinutes))
            {
                DateTime localMoment = assignment.LocalDate.ToDateTime(time, DateTimeKind.Unspecified);
                // A local time skipped by a daylight-saving jump does not exist, so it is dropped.
                if (timeZone.IsInvalidTime(localMoment)) continue;
                DateTimeOffset scheduledUtc = new(TimeZoneInfo.ConvertTimeToUtc(localMoment, timeZone), TimeSpan.Zero);
                // The window is open at its start and closed at its end: an occurrence exactly at
                // windowStartUtc is excluded, and one exactly at nowUtc is included.
                if (scheduledUtc <= windowStartUtc || scheduledUtc > nowUtc) continue;
                TimeSpan age = nowUtc - scheduledUtc;
                if (age > grace) continue;
                WeeklySchedule synthetic = new(
                    CreateOccurrenceId(assignment.Id, time), template.AudioAssetId, assignment.LocalDate.DayOfWeek, time, true,
                    template.Priority, template.CreatedAtUtc, assignment.Id, template.ResumePlayerAfterPlayback);
                // Occurrences older than grace were already dropped. The final flag is true only
                // when the occurrence is more than 30 seconds past its scheduled time.
                due.Add(new DueOccurrence(synthetic, asset, scheduledUtc, age > TimeSpan.FromSeconds(30)));
            }
        }
        return due.OrderBy(x => x.ScheduledForUtc).ThenByDescending(x => x.Schedule.Priority).ThenBy(x => x.Schedule.CreatedAtUtc).ToArray();
    }

    /// <summary>
    /// SHA-256 of the assignment id and the time to the second, truncated to 16 bytes, so the same
    /// pair always gives the same Guid.
    /// </summary>
    private static Guid CreateOccurrenceId(Guid assignmentId, TimeOnly time) =>
        new(SHA256.HashData(Encoding.UTF8.GetBytes($"{assignmentId:N}|{time:HH:mm:ss}")).AsSpan(0, 16));
}

public sealed record HolidayProgramPresetItem(
    Guid Id, Guid PresetId, Guid AudioAssetId, TimeOnly StartTime, TimeOnly EndTime,
    int IntervalMinutes, int Priority, bool ResumePlayerAfterPlayback, int SortOrder);
