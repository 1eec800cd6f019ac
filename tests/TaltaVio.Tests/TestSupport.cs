/*
 * Shared fixtures for the tests: a headless Avalonia application, a settable clock, scripted
 * dialog answers and TestHost. TestHost creates a temporary data folder, builds the repository and
 * library over it, and points the platform audio and media-session services at files inside it
 * through environment variables. Because TestHost sets these process-wide variables in its
 * constructor, the most recently created host decides where every platform service reads and
 * writes. Its factories then build the coordinator, dispatcher or main view model the same way for
 * each test.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Microsoft.Data.Sqlite;
using TaltaVio.Core;
using TaltaVio.Desktop;
using TaltaVio.Desktop.Services;
using TaltaVio.Desktop.ViewModels;
using TaltaVio.Infrastructure;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(TaltaVio.Tests.TestAppBuilder))]
// The Windows stand-ins read process-wide settings, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TaltaVio.Tests;

/// <summary>
/// Entry point named by the assembly attribute; it runs the real App on the headless platform, so
/// views can be created without a display.
/// </summary>
public static class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>
/// Time only moves when a test sets UtcNow, and the local zone is UTC, so local schedule times and
/// UTC instants are the same.
/// </summary>
public sealed class FakeClock(DateTimeOffset utcNow) : IClock
{
    public DateTimeOffset UtcNow { get; set; } = utcNow;
    public TimeZoneInfo LocalTimeZone => TimeZoneInfo.Utc;
}

/// <summary>
/// Answers the dialogs with scripted entries, in order, and keeps what was shown.
/// </summary>
public sealed class ScriptedDialogs : IUserDialogService
{
    /// <summary>
    /// Each password prompt takes the next queued answer; an empty queue makes Dequeue throw
    /// InvalidOperationException, which fails a test that prompts more often than it scripted.
    /// </summary>
    public Queue<string?> Passwords { get; } = new();
    public bool Confirm { get; set; } = true;
    /// <summary>
    /// Only message bodies are kept, from message and confirm dialogs; titles and password prompts
    /// are not recorded.
    /// </summary>
    public List<string> Shown { get; } = [];

    public Task ShowMessageAsync(Window owner, string title, string message) { Shown.Add(message); return Task.CompletedTask; }
    public Task<bool> ConfirmAsync(Window owner, string title, string message, string confirmText) { Shown.Add(message); return Task.FromResult(Confirm); }
    public Task<string?> PromptPasswordAsync(Window owner, string title, string message, string confirmText) => Task.FromResult(Passwords.Dequeue());
}

/// <summary>
/// A data folder of its own, with the services wired as App.cs wires them, and the Windows
/// stand-ins pointed into it.
/// </summary>
public sealed class TestHost : IDisposable
{
    public TestHost(DateTimeOffset? now = null)
    {
        // A fresh uniquely named folder per host, so databases, imported audio and capture output
        // never mix between tests.
        Root = Directory.CreateTempSubdirectory("taltavio-test-").FullName;
        Paths = new AppPaths(Path.Combine(Root, "app"));
        // The default instant is Monday 2026-12-14 10:00 UTC, which the schedule tests rely on.
        Clock = new FakeClock(now ?? new DateTimeOffset(2026, 12, 14, 10, 0, 0, TimeSpan.Zero));
        Repository = new SqliteRadioRepository(Paths);
        Library = new ManagedAudioLibrary(Paths, Repository, Clock);
        Environment.SetEnvironmentVariable("TALTAVIO_STANDIN_MEDIA_SESSIONS", SessionsFile);
        Environment.SetEnvironmentVariable("TALTAVIO_STANDIN_AUDIO_CAPTURE", CaptureDirectory);
        Environment.SetEnvironmentVariable("TALTAVIO_STANDIN_AUDIO_SPEED", "20");
        // Setting the variable to null removes it from the process, so a value left by an earlier
        // test does not carry over.
        Environment.SetEnvironmentVariable("TALTAVIO_STANDIN_AUDIO_OUTPUTS", null);
    }

    public string Root { get; }
    public AppPaths Paths { get; }
    public FakeClock Clock { get; }
    public SqliteRadioRepository Repository { get; }
    public ManagedAudioLibrary Library { get; }
    public ScriptedDialogs Dialogs { get; } = new();
    /// <summary>
    /// Only created by WriteSessions; the folder itself never creates it.
    /// </summary>
    public string SessionsFile => Path.Combine(Root, "sessions.json");
    /// <summary>
    /// Not created here; tests treat its absence as proof that nothing was played.
    /// </summary>
    public string CaptureDirectory => Path.Combine(Root, "capture");

    public AnnouncementCoordinator CreateCoordinator()
        => new(Repository, Library, PlatformServices.CreateAudioPlayer(), PlatformServices.CreateMediaSessionController(), Clock);

    /// <summary>
    /// Each call builds a new coordinator with new platform player and controller instances.
    /// </summary>
    public ScheduledDispatcher CreateDispatcher()
        => new(Repository, new ScheduleEvaluator(), new HolidayScheduleEvaluator(), CreateCoordinator(), Clock);

    /// <summary>
    /// Built as App.cs builds it, with the window as owner; InitializeAsync has run.
    /// </summary>
    public async Task<MainViewModel> CreateViewModelAsync(IGestaAuthenticationService? authentication = null)
    {
        var viewModel = new MainViewModel(Repository, Library, PlatformServices.CreateAudioPlayer(), PlatformServices.CreateAudioVolumeProcessor(),
            PlatformServices.CreateMediaSessionController(), new ZipBackupService(Paths), PlatformServices.CreateStartupManager(),
            new SqliteAdminPasswordService(Paths), Dialogs, authentication ?? new GestaAuthenticationService(Paths),
            PlatformServices.CreateUserNotificationService(), Clock);
        // The owner window is set before InitializeAsync, so dialogs raised during initialization
        // have a window to attach to.
        viewModel.Owner = new TaltaVio.Desktop.Views.MainWindow { DataContext = viewModel };
        await viewModel.InitializeAsync();
        return viewModel;
    }

    public async Task<AudioAsset> ImportToneAsync(string name, double seconds = 1, double amplitude = 0.5)
        => await Library.ImportAsync(WriteTone(name, seconds, amplitude));

    /// <summary>
    /// A 16-bit mono 8 kHz sine WAV in the test folder.
    /// </summary>
    public string WriteTone(string name, double seconds = 1, double amplitude = 0.5)
    {
        var path = Path.Combine(Root, name + ".wav");
        // The count is truncated, for example 1.5 s gives 12000 samples, each 2 bytes.
        var samples = (int)(8000 * seconds);
        using var writer = new BinaryWriter(File.Create(path));
        // The RIFF size is 36 header bytes plus the data; for 1 s that is 36 + 16000 = 16036.
        writer.Write("RIFF"u8); writer.Write(36 + samples * 2); writer.Write("WAVE"u8);
        // fmt chunk: 16 bytes long, PCM format 1, 1 channel, 8000 Hz, byte rate 8000 × 2 = 16000,
        // block align 2, 16 bits per sample.
        writer.Write("fmt "u8); writer.Write(16); writer.Write((short)1); writer.Write((short)1); writer.Write(8000); writer.Write(16000); writer.Write((short)2); writer.Write((short)16);
        writer.Write("data"u8); writer.Write(samples * 2);
        // A 440 Hz sine scaled by amplitude, so 0.5 peaks near 16383; the holiday tone uses 0.3 so
        // it gives a different audio file.
        for (var i = 0; i < samples; i++) writer.Write((short)(Math.Sin(i * 2 * Math.PI * 440 / 8000) * amplitude * short.MaxValue));
        return path;
    }

    public void WriteSessions(string json) => File.WriteAllText(SessionsFile, json);

    /// <summary>
    /// Polls on real time, not the fake clock, every 100 ms, and throws TimeoutException once the
    /// deadline has passed and the condition is still false.
    /// </summary>
    public static async Task WaitUntilAsync(Func<Task<bool>> condition, int seconds = 10)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!await condition())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("A condição esperada não ocorreu a tempo.");
            await Task.Delay(100);
        }
    }

    public void Dispose()
    {
        // Releases pooled SQLite connections first, since open handles can block deleting the
        // database file. Errors during deletion are ignored, so a test never fails while cleaning
        // up.
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
