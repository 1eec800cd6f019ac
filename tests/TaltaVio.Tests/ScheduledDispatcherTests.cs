/*
 * Integration tests that run the dispatcher built by TestHost against a temporary database, a fake
 * clock fixed by default at Monday 2026-12-14 10:00 UTC, a JSON session file the media-session
 * controller reads and writes, and a capture directory that receives played audio. Each test seeds
 * schedules, sessions or settings, runs the dispatcher through RunAsync until the history matches,
 * and then checks the history, the session file's final state and how many captures were written.
 * Schedules are placed a minute or two before or after the clock, and the clock is moved forward
 * to make further occurrences due.
 */
using TaltaVio.Core;
using TaltaVio.Desktop.Services;

namespace TaltaVio.Tests;

/// <summary>
/// The scheduler as App.cs starts it: repository, evaluators, the announcement coordinator with the
/// Windows player and media-session controller over the stand-ins.
/// </summary>
public class ScheduledDispatcherTests
{
    /// <summary>
    /// Starts the dispatcher, polls the history until `until` holds, runs `betweenPasses`, then
    /// waits `extraPasses` × 1.1 s (2.2 s by default) so later passes can act before the token is
    /// cancelled. The run task must end in an OperationCanceledException, so a dispatcher that
    /// stopped on its own or threw another error fails the test.
    /// </summary>
    private static async Task<IReadOnlyList<PlaybackHistoryEntry>> RunAsync(TestHost host, Func<IReadOnlyList<PlaybackHistoryEntry>, bool> until, int extraPasses = 2, Action? betweenPasses = null)
    {
        using var cancellation = new CancellationTokenSource();
        var run = host.CreateDispatcher().RunAsync(cancellation.Token);
        await TestHost.WaitUntilAsync(async () => until(await host.Repository.GetHistoryAsync()));
        betweenPasses?.Invoke();
        await Task.Delay(TimeSpan.FromSeconds(1.1 * extraPasses));
        cancellation.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
        return await host.Repository.GetHistoryAsync();
    }

    /// <summary>
    /// Every schedule is for Monday, the weekday of the default clock date, so only the time
    /// decides whether it is past, due or ahead.
    /// </summary>
    private static WeeklySchedule Weekly(AudioAsset audio, TimeOnly time, bool resumePlayer = true)
        => new(Guid.NewGuid(), audio.Id, DayOfWeek.Monday, time, true, 0, DateTimeOffset.UtcNow, null, resumePlayer);

    [Fact]
    public async Task DueWeeklyOccurrencePausesThePlayerPlaysOnceAcrossPassesAndResumes()
    {
        using var host = new TestHost();
        await host.Repository.InitializeAsync();
        // A single pausable session that is playing, so the coordinator has exactly one player to
        // pause.
        host.WriteSessions("""[{"id":"Spotify.exe","title":"Treino","status":"Playing","canPause":true}]""");
        var audio = await host.ImportToneAsync("aviso");
        // 9:58 is two minutes before the 10:00 clock, so the first pass must still play this
        // occurrence.
        var justMissed = Weekly(audio, new TimeOnly(9, 58));
        var keepsPaused = Weekly(audio, new TimeOnly(10, 1), resumePlayer: false);
        // The schedules are saved in two calls, and the later assertion on both IDs depends on the
        // repository keeping the first one after the second call.
        await host.Repository.SaveScheduleConfigurationAsync([justMissed]);
        await host.Repository.SaveScheduleConfigurationAsync([keepsPaused]);

        var history = await RunAsync(host, h => h.Any(x => x.Result == PlaybackResult.Completed), betweenPasses: () =>
        {
            // By this point the 9:58 announcement has finished with resumePlayer set, so the
            // session must be back to Playing. Moving the clock to 10:02 then makes the 10:01
            // schedule due.
            Assert.Contains("\"Playing\"", File.ReadAllText(host.SessionsFile));
            host.Clock.UtcNow = host.Clock.UtcNow.AddMinutes(2);
        });

        var completed = history.Where(x => x.Result == PlaybackResult.Completed).OrderBy(x => x.ScheduledForUtc).ToArray();
        // Ordering by scheduled time puts the resumed occurrence first and the one left paused
        // second.
        Assert.Equal([justMissed.Id, keepsPaused.Id], completed.Select(x => x.ScheduleId!.Value));
        Assert.All(completed, x => Assert.True(x.SpotifyWasPlaying && x.SpotifyPausedByApp && x.SpotifySessionId == "Spotify.exe"));
        Assert.Contains("Player retomado", completed[0].Detail);
        Assert.Contains("permaneceu pausado", completed[1].Detail);
        Assert.Contains("\"Paused\"", File.ReadAllText(host.SessionsFile));
        // One capture file per announcement shows that each occurrence played once, even though
        // several passes saw it due.
        Assert.Equal(2, Directory.GetFiles(host.CaptureDirectory).Length);
    }

    /// <summary>
    /// Cancels the run right after the controller has paused the player.
    /// </summary>
    private sealed class CancelAfterPause(IMediaSessionController inner, CancellationTokenSource cancellation) : IMediaSessionController
    {
        public Task<IReadOnlyList<MediaSessionInfo>> GetAvailableSessionsAsync(CancellationToken cancellationToken = default) => inner.GetAvailableSessionsAsync(cancellationToken);
        public Task RestoreSpotifyAsync(SpotifySnapshot snapshot, CancellationToken cancellationToken = default) => inner.RestoreSpotifyAsync(snapshot, cancellationToken);
        public async Task<SpotifySnapshot> CaptureAndPauseSpotifyAsync(string? preferredSessionId, CancellationToken cancellationToken = default)
        {
            var snapshot = await inner.CaptureAndPauseSpotifyAsync(preferredSessionId, cancellationToken);
            // Cancels only after the inner pause has returned, so the snapshot handed back still
            // describes the player as it was before the pause.
            cancellation.Cancel();
            return snapshot;
        }
    }

    [Fact]
    public async Task RunCancelledAfterThePauseResumesThePlayerAndRecordsItsEnd()
    {
        using var host = new TestHost();
        await host.Repository.InitializeAsync();
        host.WriteSessions("""[{"id":"Spotify.exe","status":"Playing","canPause":true}]""");
        var audio = await host.ImportToneAsync("aviso");
        var schedule = Weekly(audio, new TimeOnly(10, 0));
        await host.Repository.SaveScheduleConfigurationAsync([schedule]);
        using var cancellation = new CancellationTokenSource();
        // The coordinator is built directly rather than through TestHost, so the wrapper can share
        // this test's cancellation source.
        var coordinator = new AnnouncementCoordinator(host.Repository, host.Library, PlatformServices.CreateAudioPlayer(),
            new CancelAfterPause(PlatformServices.CreateMediaSessionController(), cancellation), host.Clock);

        var entry = await coordinator.ExecuteAsync(new DueOccurrence(schedule, audio, host.Clock.UtcNow, false), new AppSettings(), cancellation.Token);

        // Even after cancellation the entry must report that the player was resumed and confirmed,
        // and the session file must be back to Playing.
        Assert.Equal((PlaybackResult.Cancelled, "Reprodução cancelada. Player retomado e confirmado após o aviso."), (entry.Result, entry.Detail));
        Assert.Equal(PlaybackResult.Cancelled, Assert.Single(await host.Repository.GetHistoryAsync()).Result);
        Assert.Contains("\"Playing\"", File.ReadAllText(host.SessionsFile));
    }

    [Fact]
    public async Task SeveralPlayersPlayingLeaveTheAnnouncementUnplayed()
    {
        using var host = new TestHost();
        await host.Repository.InitializeAsync();
        // Two sessions are playing and neither is marked pausable, so no single player can be
        // chosen and paused.
        host.WriteSessions("""[{"id":"Spotify.exe","status":"Playing"},{"id":"chrome","status":"Playing"}]""");
        await host.Repository.SaveScheduleConfigurationAsync([Weekly(await host.ImportToneAsync("aviso"), new TimeOnly(9, 59))]);

        var history = await RunAsync(host, h => h.Count > 0, extraPasses: 1);

        Assert.Equal(PlaybackResult.SpotifyPauseFailed, Assert.Single(history).Result);
        // With no capture directory, nothing was played.
        Assert.False(Directory.Exists(host.CaptureDirectory));
        // Split returns one more piece than there are matches, so subtracting one counts the
        // "Playing" entries; both sessions must remain playing.
        Assert.Equal(2, File.ReadAllText(host.SessionsFile).Split("Playing").Length - 1);
    }

    [Fact]
    public async Task SuppressedHolidayDatePlaysOnlyItsProgrammeAndDisabledAnnouncementsPlayNothing()
    {
        using var host = new TestHost();
        await host.Repository.InitializeAsync();
        var weeklyAudio = await host.ImportToneAsync("semanal");
        var holidayAudio = await host.ImportToneAsync("feriado", amplitude: 0.3);
        await host.Repository.SaveScheduleConfigurationAsync([Weekly(weeklyAudio, new TimeOnly(9, 59))]);
        // The holiday programme is at 9:58, one minute before the weekly schedule, on the clock's
        // own date through the assignment below.
        var template = new HolidayScheduleTemplate(Guid.NewGuid(), "Local", holidayAudio.Id, new TimeOnly(9, 58), new TimeOnly(9, 58), 0, 0, true, true, host.Clock.UtcNow);
        await host.Repository.SaveHolidayDateItemAsync(template, new HolidayAssignment(Guid.NewGuid(), new DateOnly(2026, 12, 14), "Local", template.Id, true, true, host.Clock.UtcNow));

        await host.Repository.SaveSettingsAsync(new AppSettings(AnnouncementsEnabled: false));
        // With announcements disabled, the dispatcher runs for 1.5 s under a timed token and must
        // write no history at all, not even a missed entry.
        using (var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(1.5)))
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => host.CreateDispatcher().RunAsync(cancellation.Token));
        Assert.Empty(await host.Repository.GetHistoryAsync());

        await host.Repository.SaveSettingsAsync(new AppSettings());
        var history = await RunAsync(host, h => h.Any(x => x.Result == PlaybackResult.Completed));
        // A single entry using the holiday audio shows that the holiday date suppressed the weekly
        // 9:59 occurrence.
        Assert.Equal(holidayAudio.Id, Assert.Single(history).AudioAssetId);
    }

    [Fact]
    public async Task OccurrenceThatFellPastTheGraceWhileSuspendedIsRecordedOnceAsMissed()
    {
        using var host = new TestHost();
        await host.Repository.InitializeAsync();
        var audio = await host.ImportToneAsync("aviso");
        // 10:20 is still ahead when the run starts, so the first pass records nothing.
        var slept = Weekly(audio, new TimeOnly(10, 20));
        await host.Repository.SaveScheduleConfigurationAsync([slept]);

        // The predicate is true at once, so the clock jumps to 11:00, forty minutes past the
        // occurrence. The three extra passes check that the miss is written only once.
        var history = await RunAsync(host, _ => true, betweenPasses: () => host.Clock.UtcNow = host.Clock.UtcNow.AddHours(1), extraPasses: 3);

        var missed = Assert.Single(history);
        Assert.Equal(PlaybackResult.MissedWhileSuspended, missed.Result);
        Assert.Equal(slept.Id, missed.ScheduleId);
        Assert.False(Directory.Exists(host.CaptureDirectory));
    }
}
