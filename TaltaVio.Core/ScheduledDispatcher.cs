namespace TaltaVio.Core;

/// <summary>
/// The scheduler loop: about once a second it finds the weekly and holiday occurrences that fell
/// due since the previous pass and plays each one once through the announcement coordinator.
/// </summary>
public sealed class ScheduledDispatcher(
    IRadioRepository repository,
    ScheduleEvaluator scheduleEvaluator,
    HolidayScheduleEvaluator holidayEvaluator,
    AnnouncementCoordinator announcements,
    IClock clock)
{
    private static readonly TimeSpan PassInterval = TimeSpan.FromSeconds(1);
    private DateTimeOffset? _previousPassUtc;

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await RunPassAsync(cancellationToken);
            await Task.Delay(PassInterval, cancellationToken);
        }
    }

    private async Task RunPassAsync(CancellationToken cancellationToken)
    {
        var now = clock.UtcNow;
        var settings = await repository.GetSettingsAsync(cancellationToken);
        var grace = TimeSpan.FromMinutes(Math.Max(0, settings.MissedEventGraceMinutes));
        // The first pass looks back the grace minutes, so an announcement missed just before the
        // start still plays. A clock set back starts the window again at now.
        var windowStart = _previousPassUtc is { } previous && previous <= now ? previous : now - grace;
        _previousPassUtc = now;
        if (!settings.AnnouncementsEnabled || windowStart == now) return;

        var audio = (await repository.GetAudioAssetsAsync(cancellationToken)).ToDictionary(x => x.Id);
        var assignments = await repository.GetHolidayAssignmentsAsync(cancellationToken);
        var templates = (await repository.GetHolidayTemplatesAsync(cancellationToken)).ToDictionary(x => x.Id);
        var suppressedDates = assignments.Where(x => x.IsEnabled && x.SuppressWeeklySchedule).Select(x => x.LocalDate).ToHashSet();
        // The whole window is evaluated; what lies past the grace fell while the machine slept.
        var windowLength = now - windowStart;
        var due = scheduleEvaluator.FindDue(windowStart, now, await repository.GetSchedulesAsync(cancellationToken), audio, clock.LocalTimeZone, windowLength, suppressedDates)
            .Concat(holidayEvaluator.FindDue(windowStart, now, assignments, templates, audio, clock.LocalTimeZone, windowLength));

        foreach (var occurrence in scheduleEvaluator.ResolveExactTimeConflicts(due))
        {
            var localDate = TimeZoneInfo.ConvertTime(occurrence.ScheduledForUtc, clock.LocalTimeZone).DateTime.Date;
            if (!await repository.TryClaimOccurrenceAsync(occurrence.Schedule.Id, localDate, cancellationToken)) continue;
            if (now - occurrence.ScheduledForUtc > grace)
            {
                await repository.SaveHistoryAsync(new PlaybackHistoryEntry(Guid.NewGuid(), occurrence.Schedule.Id, occurrence.Audio.Id,
                    occurrence.ScheduledForUtc, now, now, PlaybackResult.MissedWhileSuspended, false, false, null, settings.AudioDeviceId,
                    "O horário passou enquanto o computador estava suspenso ou desligado."), cancellationToken);
                continue;
            }
            await announcements.ExecuteAsync(occurrence, settings, cancellationToken);
        }
    }
}
