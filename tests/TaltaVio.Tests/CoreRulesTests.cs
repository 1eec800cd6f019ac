/*
 * Checks the pure rules in TaltaVio.Core with hand-built records and no TestHost: weekly and
 * holiday due-time evaluation, exact-time conflict resolution, recurrence building, media-session
 * choice and the volume conversion. A fixed Monday at 10:00 UTC serves as now, and one shared
 * audio asset backs every schedule. Weekly builds an enabled schedule in which only the time,
 * priority, day and creation moment vary.
 */
using TaltaVio.Core;

namespace TaltaVio.Tests;

public class CoreRulesTests
{
    private static readonly DateTimeOffset Monday10 = new(2026, 12, 14, 10, 0, 0, TimeSpan.Zero);
    private static readonly AudioAsset Audio = new(Guid.NewGuid(), "Aviso", "a.wav", "00", 1, TimeSpan.FromSeconds(1), Monday10, true);

    /// <summary>
    /// The creation moment defaults to the fixed Monday, so only the conflict test, which compares
    /// ages, needs to set it.
    /// </summary>
    private static WeeklySchedule Weekly(TimeOnly time, int priority = 0, DayOfWeek day = DayOfWeek.Monday, DateTimeOffset? created = null)
        => new(Guid.NewGuid(), Audio.Id, day, time, true, priority, created ?? Monday10, null, true);

    [Fact]
    public void WeeklyWindowIsOpenAtItsStartClosedAtNowAndBoundedByGrace()
    {
        var audio = new Dictionary<Guid, AudioAsset> { [Audio.Id] = Audio };
        var atStart = Weekly(new TimeOnly(9, 50));
        var inside = Weekly(new TimeOnly(9, 55));
        var atNow = Weekly(new TimeOnly(10, 0));
        var otherDay = Weekly(new TimeOnly(9, 58), day: DayOfWeek.Tuesday);
        var disabled = Weekly(new TimeOnly(9, 57)) with { IsEnabled = false };

        // The window runs from ten minutes before now up to now, with ten minutes of grace. The
        // 09:50 row at the window start is left out and the 10:00 row at now is kept, while the
        // other-day and disabled rows drop out. The 09:55 match counts as late and the 10:00 one
        // does not.
        var due = new ScheduleEvaluator().FindDue(Monday10.AddMinutes(-10), Monday10, [atStart, inside, atNow, otherDay, disabled], audio, TimeZoneInfo.Utc, TimeSpan.FromMinutes(10));
        Assert.Equal([inside.Id, atNow.Id], due.Select(x => x.Schedule.Id));
        Assert.True(due[0].IsLate);
        Assert.False(due[1].IsLate);

        // With only two minutes of grace, the 09:55 occurrence, five minutes old, is no longer
        // returned.
        var withinGrace = new ScheduleEvaluator().FindDue(Monday10.AddMinutes(-10), Monday10, [inside], audio, TimeZoneInfo.Utc, TimeSpan.FromMinutes(2));
        Assert.Empty(withinGrace);
        // The extra set lists dates to skip; naming the Monday empties the result even with the
        // full grace.
        var excluded = new ScheduleEvaluator().FindDue(Monday10.AddMinutes(-10), Monday10, [inside], audio, TimeZoneInfo.Utc, TimeSpan.FromMinutes(10), new HashSet<DateOnly> { new(2026, 12, 14) });
        Assert.Empty(excluded);
    }

    [Fact]
    public void ExactTimeConflictKeepsHigherPriorityThenOlderSchedule()
    {
        var scheduled = Monday10;
        DueOccurrence Due(WeeklySchedule schedule) => new(schedule, Audio, scheduled, false);
        var low = Weekly(new TimeOnly(10, 0), priority: 1);
        var high = Weekly(new TimeOnly(10, 0), priority: 5, created: Monday10.AddDays(1));
        var highOlder = Weekly(new TimeOnly(10, 0), priority: 5, created: Monday10.AddDays(-1));

        // Three candidates at one instant: priority 5 beats priority 1, and between the two
        // priority-5 rows the one created a day earlier beats the one created a day later, leaving
        // one winner.
        var winners = new ScheduleEvaluator().ResolveExactTimeConflicts([Due(low), Due(high), Due(highOlder)]);
        Assert.Equal(highOlder.Id, Assert.Single(winners).Schedule.Id);
    }

    [Fact]
    public void HolidayProgrammeExpandsItsRecurrenceWithStableIdsOnEnabledAssignmentsOnly()
    {
        var template = new HolidayScheduleTemplate(Guid.NewGuid(), "Natal", Audio.Id, new TimeOnly(9, 0), new TimeOnly(11, 0), 60, 0, false, true, Monday10);
        var assignment = new HolidayAssignment(Guid.NewGuid(), new DateOnly(2026, 12, 14), "Natal", template.Id, true, true, Monday10);
        var disabled = assignment with { Id = Guid.NewGuid(), IsEnabled = false };
        var templates = new Dictionary<Guid, HolidayScheduleTemplate> { [template.Id] = template };
        var audio = new Dictionary<Guid, AudioAsset> { [Audio.Id] = Audio };
        var evaluator = new HolidayScheduleEvaluator();

        // Every 60 minutes from 09:00 to 11:00 gives 09:00, 10:00 and 11:00, all inside now ±2
        // hours. The disabled assignment adds nothing, and each expanded schedule has Spotify
        // resume off.
        var due = evaluator.FindDue(Monday10.AddHours(-2), Monday10.AddHours(2), [assignment, disabled], templates, audio, TimeZoneInfo.Utc, TimeSpan.FromHours(3));
        Assert.Equal([new TimeOnly(9, 0), new TimeOnly(10, 0), new TimeOnly(11, 0)], due.Select(x => x.Schedule.LocalTime));
        Assert.All(due, x => Assert.False(x.Schedule.ResumeSpotifyAfterPlayback));
        // Expanding the same assignment again must give identical schedule ids in the same order.
        var again = evaluator.FindDue(Monday10.AddHours(-2), Monday10.AddHours(2), [assignment], templates, audio, TimeZoneInfo.Utc, TimeSpan.FromHours(3));
        Assert.Equal(due.Select(x => x.Schedule.Id), again.Select(x => x.Schedule.Id));
    }

    [Fact]
    public void RecurrenceBuilderGroupsDaysMondayFirstAndStopsAtTheEnd()
    {
        // Two distinct days (the repeated Monday counts once), each 08:00 to 09:00 every 20
        // minutes, give 08:00, 08:20, 08:40 and 09:00, which makes eight rows. Monday sorts first
        // and Sunday last, rows[3] is the inclusive 09:00 end, and all rows share one
        // configuration id.
        var rows = new ScheduleRecurrenceBuilder().Build(Audio.Id, [DayOfWeek.Sunday, DayOfWeek.Monday, DayOfWeek.Monday], new TimeOnly(8, 0), new TimeOnly(9, 0), 20, 2, Monday10);
        Assert.Equal(8, rows.Count);
        Assert.Equal(DayOfWeek.Monday, rows[0].DayOfWeek);
        Assert.Equal(DayOfWeek.Sunday, rows[^1].DayOfWeek);
        Assert.Equal(new TimeOnly(9, 0), rows[3].LocalTime);
        Assert.Single(rows.Select(x => x.EffectiveConfigurationId).Distinct());
        // An empty day list and an end time before the start are both rejected with
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => new ScheduleRecurrenceBuilder().Build(Audio.Id, [], new TimeOnly(8, 0), new TimeOnly(9, 0), 0, 0, Monday10));
        Assert.Throws<ArgumentException>(() => new ScheduleRecurrenceBuilder().Build(Audio.Id, [DayOfWeek.Monday], new TimeOnly(9, 0), new TimeOnly(8, 0), 30, 0, Monday10));
    }

    [Fact]
    public void SelectionPolicyPrefersTheChosenOpenPlayerElseTheOnlyOnePlaying()
    {
        // Chrome is the only session here that is not playing.
        var spotify = new MediaSessionInfo("Spotify.exe", "Spotify", "Faixa", null, true, true);
        var chrome = new MediaSessionInfo("chrome", "Google Chrome", null, null, false, true);
        var edge = new MediaSessionInfo("msedge", "Microsoft Edge", null, null, true, true);

        // A preferred id that matches in a different letter case wins even though that session is
        // not playing.
        Assert.Same(chrome, MediaSessionSelectionPolicy.Select([spotify, chrome], "CHROME").Session);
        // When the preferred player is absent, the single playing session is chosen and the result
        // is not ambiguous.
        var fallback = MediaSessionSelectionPolicy.Select([spotify, chrome], "closed-player");
        Assert.Same(spotify, fallback.Session);
        Assert.False(fallback.IsAmbiguous);
        var none = MediaSessionSelectionPolicy.Select([chrome], null);
        Assert.Null(none.Session);
        Assert.False(none.HasPlayingSession);
        // Two playing sessions and no preference give IsAmbiguous with no session chosen.
        var several = MediaSessionSelectionPolicy.Select([spotify, edge], null);
        Assert.True(several.IsAmbiguous);
        Assert.Null(several.Session);
    }

    [Fact]
    public void VolumePercentBecomesLinearGainOnlyWithinItsRange()
    {
        // The percent is divided by 100 (150 gives 1.5). 10 and 400 are accepted bounds, while 9.9
        // and 401 throw, and the low-side message names the 10% bound.
        Assert.Equal(1.5, AudioVolume.ToLinear(150));
        Assert.Equal(0.1, AudioVolume.ToLinear(10));
        Assert.Equal(4, AudioVolume.ToLinear(400));
        Assert.Contains("10%", Assert.Throws<ArgumentOutOfRangeException>(() => AudioVolume.ToLinear(9.9)).Message);
        Assert.Throws<ArgumentOutOfRangeException>(() => AudioVolume.ToLinear(401));
    }
}
