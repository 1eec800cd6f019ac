/*
 * Declares the services the core works through: a clock, storage, the audio file library, audio
 * output, media sessions and application services. AnnouncementCoordinator shows one path through
 * them: the library validates and resolves an asset's path, the player checks that path and lists
 * output devices before playing it, the media session controller pauses and later restores the
 * music player, and the repository records each run's history. Where a method's result matters to
 * that path, its use is noted below.
 */
namespace TaltaVio.Core;

/// <summary>
/// AnnouncementCoordinator reads UtcNow once when a run starts and again when its final history
/// entry is built, so both timestamps come from this source.
/// </summary>
public interface IClock { DateTimeOffset UtcNow { get; } TimeZoneInfo LocalTimeZone { get; } }

public interface IRadioRepository
{
    Task InitializeAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<AudioAsset>> GetAudioAssetsAsync(CancellationToken cancellationToken = default);
    Task<AudioAsset?> GetAudioAssetAsync(Guid id, CancellationToken cancellationToken = default);
    Task SaveAudioAssetAsync(AudioAsset asset, CancellationToken cancellationToken = default);
    Task<bool> DeleteAudioAssetIfUnusedAsync(Guid id, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<WeeklySchedule>> GetSchedulesAsync(CancellationToken cancellationToken = default);
    Task SaveScheduleAsync(WeeklySchedule schedule, CancellationToken cancellationToken = default);
    Task SaveScheduleConfigurationAsync(IReadOnlyCollection<WeeklySchedule> schedules, CancellationToken cancellationToken = default);
    Task SetScheduleEnabledAsync(Guid id, bool enabled, CancellationToken cancellationToken = default);
    Task SetScheduleConfigurationEnabledAsync(Guid configurationId, bool enabled, CancellationToken cancellationToken = default);
    Task SetScheduleConfigurationResumeSpotifyAsync(Guid configurationId, bool resumeSpotify, CancellationToken cancellationToken = default);
    Task DeleteScheduleConfigurationAsync(Guid configurationId, CancellationToken cancellationToken = default);
    Task<bool> TryClaimOccurrenceAsync(Guid scheduleId, DateTime localDate, CancellationToken cancellationToken = default);
    /// <summary>
    /// A run that reaches playback calls this twice with the same Id, first with a Running entry
    /// and then with the final one; a skipped run calls it once.
    /// </summary>
    Task SaveHistoryAsync(PlaybackHistoryEntry entry, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<PlaybackHistoryEntry>> GetHistoryAsync(int limit = 100, CancellationToken cancellationToken = default);
    Task<AppSettings> GetSettingsAsync(CancellationToken cancellationToken = default);
    Task SaveSettingsAsync(AppSettings settings, CancellationToken cancellationToken = default);
    /// <summary>
    /// Running entries are those ExecuteAsync writes before playback and replaces in FinishAsync;
    /// an entry stays Running only when that final save never happens.
    /// </summary>
    Task MarkRunningEntriesInterruptedAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<CustomHolidayDefinition>> GetCustomHolidaysAsync(CancellationToken cancellationToken = default);
    Task SaveCustomHolidayAsync(CustomHolidayDefinition holiday, CancellationToken cancellationToken = default);
    Task DeleteCustomHolidayAsync(Guid id, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<HolidayScheduleTemplate>> GetHolidayTemplatesAsync(CancellationToken cancellationToken = default);
    Task SaveHolidayTemplateAsync(HolidayScheduleTemplate template, CancellationToken cancellationToken = default);
    Task<bool> DeleteHolidayTemplateIfUnusedAsync(Guid id, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<HolidayAssignment>> GetHolidayAssignmentsAsync(CancellationToken cancellationToken = default);
    Task SaveHolidayAssignmentAsync(HolidayAssignment assignment, CancellationToken cancellationToken = default);
    Task DeleteHolidayAssignmentAsync(Guid id, CancellationToken cancellationToken = default);
    Task SaveHolidayDateItemAsync(HolidayScheduleTemplate template, HolidayAssignment assignment, CancellationToken cancellationToken = default);
    Task DeleteHolidayDateItemAsync(Guid assignmentId, CancellationToken cancellationToken = default);
    Task SetHolidayDateSuppressWeeklyAsync(DateOnly localDate, bool suppressWeekly, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<HolidayProgramPreset>> GetHolidayProgramPresetsAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<HolidayProgramPresetItem>> GetHolidayProgramPresetItemsAsync(CancellationToken cancellationToken = default);
    Task SaveHolidayProgramPresetAsync(HolidayProgramPreset preset, IReadOnlyCollection<HolidayProgramPresetItem> items, CancellationToken cancellationToken = default);
    Task DeleteHolidayProgramPresetAsync(Guid id, CancellationToken cancellationToken = default);
    Task ReplaceHolidayDateProgramAsync(DateOnly localDate, string holidayName, bool suppressWeekly, IReadOnlyCollection<HolidayScheduleTemplate> templates, Guid? customHolidayId = null, CancellationToken cancellationToken = default);
    Task<bool> WasMonthlyHolidayNotificationSentAsync(string monthKey, CancellationToken cancellationToken = default);
    Task MarkMonthlyHolidayNotificationSentAsync(string monthKey, CancellationToken cancellationToken = default);
}

/// <summary>
/// AnnouncementCoordinator calls ValidateAsync before ResolvePath and treats any exception from
/// either as FileUnavailable, so implementations signal a missing or bad file by throwing.
/// </summary>
public interface IAudioLibrary
{
    string ManagedDirectory { get; }
    Task<AudioAsset> ImportAsync(string sourcePath, CancellationToken cancellationToken = default);
    Task<AudioAsset> ReplaceAsync(AudioAsset existing, string sourcePath, CancellationToken cancellationToken = default);
    Task DeleteAsync(AudioAsset asset, CancellationToken cancellationToken = default);
    string ResolvePath(AudioAsset asset);
    Task ValidateAsync(AudioAsset asset, CancellationToken cancellationToken = default);
}

public interface IAudioPlayer
{
    /// <summary>
    /// An empty list makes AnnouncementCoordinator record AudioDeviceUnavailable; device Id values
    /// are compared by exact string equality with the configured device id.
    /// </summary>
    Task<IReadOnlyList<AudioOutputDevice>> GetOutputDevicesAsync(CancellationToken cancellationToken = default);
    Task ValidatePlayableAsync(string filePath, CancellationToken cancellationToken = default);
    /// <summary>
    /// deviceId is null when settings follow the default output. The coordinator marks playback
    /// Completed as soon as this task finishes, and an OperationCanceledException counts as
    /// Cancelled only while the passed token is cancelled.
    /// </summary>
    Task PlayAsync(string filePath, string? deviceId, CancellationToken cancellationToken = default);
}

public interface IAudioVolumeProcessor
{
    Task<AudioVolumeExportResult> ExportAsync(
        string sourcePath,
        string destinationDirectory,
        double volumePercent,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// The snapshot from CaptureAndPauseSpotifyAsync is passed back unchanged to RestoreSpotifyAsync,
/// which the coordinator calls only when PausedByApp is true and always with
/// CancellationToken.None; a restore exception is appended to the entry's detail instead of failing
/// the run.
/// </summary>
public interface IMediaSessionController
{
    Task<IReadOnlyList<MediaSessionInfo>> GetAvailableSessionsAsync(CancellationToken cancellationToken = default);
    Task<SpotifySnapshot> CaptureAndPauseSpotifyAsync(string? preferredSessionId, CancellationToken cancellationToken = default);
    Task RestoreSpotifyAsync(SpotifySnapshot snapshot, CancellationToken cancellationToken = default);
}

public interface IAdminPasswordService
{
    Task<bool> HasPasswordAsync(CancellationToken cancellationToken = default);
    Task SetPasswordAsync(string password, CancellationToken cancellationToken = default);
    Task<bool> VerifyAsync(string password, CancellationToken cancellationToken = default);
}

public interface IStartupManager { bool IsEnabled { get; } void SetEnabled(bool enabled); }
public interface IUserNotificationService { Task ShowAsync(string title, string message, CancellationToken cancellationToken = default); }
public interface IBackupService { Task ExportAsync(string destinationZip, CancellationToken cancellationToken = default); Task RestoreAsync(string sourceZip, CancellationToken cancellationToken = default); }
