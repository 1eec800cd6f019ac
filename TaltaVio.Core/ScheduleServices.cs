/*
 * Supplies the system clock and the weekly schedule logic. ScheduleRecurrenceBuilder expands
 * weekdays and a time range into one WeeklySchedule per day and time, all sharing one group id.
 * ScheduleEvaluator finds which schedules fall due between two UTC instants in a time zone and can
 * skip excluded local dates. ResolveExactTimeConflicts then keeps one occurrence for each exact
 * instant.
 */
namespace TaltaVio.Core;

public sealed class SystemClock : IClock
{
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
    public TimeZoneInfo LocalTimeZone => TimeZoneInfo.Local;
}

public sealed class ScheduleRecurrenceBuilder
{
    public IReadOnlyList<WeeklySchedule> Build(
        Guid audioAssetId,
        IEnumerable<DayOfWeek> days,
        TimeOnly start,
        TimeOnly end,
        int intervalMinutes,
        int priority,
        DateTimeOffset createdAtUtc,
        Guid? configurationId = null,
        bool resumeSpotifyAfterPlayback = true)
    {
        // Duplicate days collapse, and DayOrder sorts Monday first and Sunday last, so the output
        // is ordered by day and then by time.
        DayOfWeek[] selectedDays = [.. days.Distinct().OrderBy(DayOrder)];
        if (selectedDays.Length == 0) throw new ArgumentException("Selecione pelo menos um dia da semana.", nameof(days));
        if (intervalMinutes < 0) throw new ArgumentOutOfRangeException(nameof(intervalMinutes), "O intervalo não pode ser negativo.");
        if (intervalMinutes > 0 && end < start) throw new ArgumentException("O horário final deve ser igual ou posterior ao horário inicial.", nameof(end));

        // All schedules in one call share this id, and a new one is created when none is passed.
        Guid groupId = configurationId ?? Guid.NewGuid();
        List<TimeOnly> times = [start];
        if (intervalMinutes > 0)
        {
            // As in RecurrenceTimeBuilder, the check next > start stops at a midnight wrap. For
            // example, start 08:00, end 09:00 and interval 20 give 08:00, 08:20, 08:40 and 09:00.
            for (TimeOnly next = start.AddMinutes(intervalMinutes); next > start && next <= end; next = next.AddMinutes(intervalMinutes))
                times.Add(next);
        }

        return selectedDays
            .SelectMany(day => times.Select(time => new WeeklySchedule(
                Guid.NewGuid(),
                audioAssetId,
                day,
                time,
                true,
                priority,
                createdAtUtc,
                groupId,
                resumeSpotifyAfterPlayback)))
            .ToArray();
    }

    /// <summary>
    /// Sunday maps to 7 so that it sorts after Saturday, which is 6.
    /// </summary>
    private static int DayOrder(DayOfWeek day) => day == DayOfWeek.Sunday ? 7 : (int)day;
}

public sealed class ScheduleEvaluator
{
    public IReadOnlyList<DueOccurrence> FindDue(
        DateTimeOffset windowStartUtc,
        DateTimeOffset nowUtc,
        IEnumerable<WeeklySchedule> schedules,
        IReadOnlyDictionary<Guid, AudioAsset> audio,
        TimeZoneInfo timeZone,
        TimeSpan grace,
        IReadOnlySet<DateOnly>? excludedLocalDates = null)
    {
        if (windowStartUtc > nowUtc) throw new ArgumentException("O início da janela deve ser anterior ao fim.", nameof(windowStartUtc));
        DateTimeOffset localStart = TimeZoneInfo.ConvertTime(windowStartUtc, timeZone);
        DateTimeOffset localNow = TimeZoneInfo.ConvertTime(nowUtc, timeZone);
        List<DueOccurrence> due = [];

        foreach (WeeklySchedule schedule in schedules.Where(x => x.IsEnabled))
        {
            if (!audio.TryGetValue(schedule.AudioAssetId, out AudioAsset? asset) || !asset.IsValid) continue;
            // Each local date from the window's start date to now's date is checked against the
            // schedule's weekday, and dates in excludedLocalDates are skipped.
            for (DateOnly date = DateOnly.FromDateTime(localStart.Date); date <= DateOnly.FromDateTime(localNow.Date); date = date.AddDays(1))
            {
                if (excludedLocalDates is not null && excludedLocalDates.Contains(date)) continue;
                if (date.DayOfWeek != schedule.DayOfWeek) continue;
                DateTime localMoment = date.ToDateTime(schedule.LocalTime, DateTimeKind.Unspecified);
                if (timeZone.IsInvalidTime(localMoment)) continue;
                DateTimeOffset scheduledUtc = new(TimeZoneInfo.ConvertTimeToUtc(localMoment, timeZone), TimeSpan.Zero);
                // The bounds rule is the same as in the holiday evaluator: windowStartUtc is
                // excluded and nowUtc is included.
                if (scheduledUtc <= windowStartUtc || scheduledUtc > nowUtc) continue;
                TimeSpan age = nowUtc - scheduledUtc;
                if (age > grace) continue;
                due.Add(new DueOccurrence(schedule, asset, scheduledUtc, age > TimeSpan.FromSeconds(30)));
            }
        }

        return due.OrderBy(x => x.ScheduledForUtc).ThenByDescending(x => x.Schedule.Priority).ThenBy(x => x.Schedule.CreatedAtUtc).ToArray();
    }

    /// <summary>
    /// Among occurrences at the same UTC instant, the highest Priority wins and ties go to the
    /// earliest CreatedAtUtc. For example, priorities 5 and 3 at 12:00 keep the 5. Occurrences at
    /// different instants are all kept.
    /// </summary>
    public IReadOnlyList<DueOccurrence> ResolveExactTimeConflicts(IEnumerable<DueOccurrence> occurrences) =>
        occurrences.GroupBy(x => x.ScheduledForUtc)
            .Select(group => group.OrderByDescending(x => x.Schedule.Priority).ThenBy(x => x.Schedule.CreatedAtUtc).First())
            .OrderBy(x => x.ScheduledForUtc).ToArray();
}
