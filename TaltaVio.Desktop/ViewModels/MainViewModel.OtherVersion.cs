/*
 * Holds the main desktop screen's state for local audio, weekly schedules, settings, holiday
 * programs and a manual loudness pass over picked files. The constructor stores the injected
 * services and wires their events back into view-model updates. Relay commands call the session,
 * settings, replay-gain and holiday-schedule services, then reload the affected collections so the
 * lists follow stored data. Several commands first reload settings from the settings service,
 * which drops a stale copy before it is edited or saved. Each command catches its own errors and
 * turns them into a status or friendly message, except holiday loading, which records the error
 * and rethrows.
 */
using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TaltaVio.Core;
using TaltaVio.Infrastructure;

namespace TaltaVio.Desktop.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Weekday options in Monday-first order with their Portuguese labels. Days is built from this
    /// array, and the four holiday hour pickers take their defaults from its first four entries, so
    /// reordering it moves those defaults.
    /// </summary>
    private static readonly DayOption[] DayDefinitions =
    [
        new(DayOfWeek.Monday, "Segunda"),
        new(DayOfWeek.Tuesday, "Terça"),
        new(DayOfWeek.Wednesday, "Quarta"),
        new(DayOfWeek.Thursday, "Quinta"),
        new(DayOfWeek.Friday, "Sexta"),
        new(DayOfWeek.Saturday, "Sábado"),
        new(DayOfWeek.Sunday, "Domingo")
    ];

    /// <summary>
    /// Recurrence choices for weekly schedules. Minutes 0 is the run-once choice, and
    /// AddScheduleAsync also falls back to 0 when nothing is chosen. The other entries give a
    /// repeat interval in minutes.
    /// </summary>
    private static readonly RecurrenceOption[] RecurrenceDefinitions =
    [
        new("Apenas neste horário", 0),
        new("A cada 15 minutos", 15),
        new("A cada 30 minutos", 30),
        new("A cada 60 minutos", 60)
    ];

    /// <summary>
    /// Holiday choices: once, or every 60 minutes. HolidayRecurrenceChoices narrows this further to
    /// the 60-minute entry.
    /// </summary>
    private static readonly RecurrenceOption[] HolidayRecurrenceDefinitions =
    [
        new("Apenas neste horário", 0),
        new("A cada 60 minutos", 60)
    ];

    /// <summary>
    /// Percent targets in descending order, from 100 down to 0.
    /// </summary>
    private static readonly int[] CustomAudioVolumeDefinitions = [100, 80, 60, 30, 10, 0];

    /// <summary>
    /// Stores each service in a field, then subscribes to the language, media, audio-state, device,
    /// skipped-playback and update events. ReloadStrings runs last, after the language handler is
    /// attached, so the first texts come from the current language.
    /// </summary>
    public MainViewModel(
        ISessionService sessions,
        ISettingsService settings,
        IUpdateService updates,
        IAudioEngine audio,
        IMediaSessionService media,
        IHistoryRepository history,
        IReplayGainService replayGain,
        IStringsService strings,
        IAdminPasswordService adminPassword,
        INationalHolidayService holidays,
        IWeatherService weather,
        IHolidayScheduleService holidaySchedule)
    {
        _sessions = sessions;
        _settingsService = settings;
        _updates = updates;
        _audio = audio;
        _media = media;
        _history = history;
        _replayGain = replayGain;
        _strings = strings;
        _adminPassword = adminPassword;
        _holidays = holidays;
        _weather = weather;
        _holidaySchedule = holidaySchedule;
        // These lambdas capture this, so each service that raises the event holds a reference to
        // the view model for as long as the handler stays attached.
        _strings.LanguageChanged += (_, _) => ReloadStrings();
        _media.CurrentMediaChanged += OnMediaChanged;
        _audio.StateChanged += OnAudioChanged;
        // Device-list changes and skipped-playback notices are routed through Dispatch before they
        // touch bound state.
        _audio.DevicesChanged += (_, _) => Dispatch(LoadDevicesOnly);
        _audio.PlaybackSkipped += (_, message) => Dispatch(() => { LastMessage = message; });
        // CurrentRelease is read with ?., so a missing release passes a null version to Format
        // instead of throwing.
        _updates.UpdateAvailable += (_, _) => Dispatch(() => { ApplyFriendlyMessage(_strings.Format("Update.Available", _updates.CurrentRelease?.Version)); });
        ReloadStrings();
    }

    /// <summary>
    /// Working copy of the stored settings. EnsureSettingsFreshAsync replaces it with a fresh load,
    /// and SaveSettingsAsync copies the form fields below into it before saving.
    /// </summary>
    [ObservableProperty] private AppSettings settings = new();
    /// <summary>
    /// The fields from here to RunInBackgroundOnClose are form values that SaveSettingsAsync copies
    /// into Settings. The initializers are their starting values.
    /// </summary>
    [ObservableProperty] private bool autoEqualizeWhenSpotifyDucks = true;
    [ObservableProperty] private bool pauseLocalMusicWhenSpotifyPlays = true;
    [ObservableProperty] private bool showSpotifyStatus = true;
    [ObservableProperty] private double maximumVolume = 55;
    [ObservableProperty] private double replayGainDefaultLufs = -18;
    [ObservableProperty] private double replayGainMaximumBoost = 6;
    [ObservableProperty] private double replayGainMaximumPaek = 0.98;
    [ObservableProperty] private bool dailyMorningShuffle = true;
    /// <summary>
    /// Kept as a TimeSpan for the time picker and converted with TimeOnly.FromTimeSpan on save. The
    /// default is 08:00.
    /// </summary>
    [ObservableProperty] private TimeSpan morningShuffleTime = new(8, 0, 0);
    [ObservableProperty] private bool runInBackgroundOnClose = true;
    [ObservableProperty] private AudioAsset? selectedAudio;
    [ObservableProperty] private AudioOutputDevice? selectedDevice;
    [ObservableProperty] private WeeklySchedule? selectedConfigurationRow;

    /// <summary>
    /// SelectedScheduleRecurrenceOptions depends on how many items the selected row groups, so a
    /// selection change also raises its change notice.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(SelectedScheduleRecurrenceOptions))]
    [ObservableProperty] private ScheduleRow? selectedSchedule;

    /// <summary>
    /// Resets the delete-confirmation state whenever another schedule row is selected, or the
    /// selection is cleared.
    /// </summary>
    partial void OnSelectedScheduleChanged(ScheduleRow? value) => ResetDeleteConfirmation();

    /// <summary>
    /// Expression-bodied, so each read builds a new 11-element array from 0 to 100 in steps of 10.
    /// </summary>
    public int[] MicVolumes => [0, 10, 20, 30, 40, 50, 60, 70, 80, 90, 100];

    /// <summary>
    /// Volume of the first configured player, or 100 when no player exists. It is computed on each
    /// read and raises no change notice of its own.
    /// </summary>
    public double PlayerVolume => Settings.Players.FirstOrDefault()?.Volume ?? 100;

    /// <summary>
    /// The four holiday-hour day pickers start on Monday, Tuesday, Wednesday and Thursday, taken by
    /// index from DayDefinitions.
    /// </summary>
    [ObservableProperty]
    private DayOption? holidayHour7Day = DayDefinitions[0];

    [ObservableProperty]
    private DayOption? holidayHour9Day = DayDefinitions[1];

    [ObservableProperty]
    private DayOption? holidayHour11Day = DayDefinitions[2];

    [ObservableProperty]
    private DayOption? holidayHour14Day = DayDefinitions[3];

    [ObservableProperty]
    private AudioAsset? selectedHolidayAudio;

    /// <summary>
    /// DateTime.Today is read once, when the view model is built, so this default does not move
    /// forward if the app stays open past midnight.
    /// </summary>
    [ObservableProperty]
    private DateTime newCustomHolidayDate = DateTime.Today;

    [ObservableProperty]
    private string newCustomHolidayName = string.Empty;

    /// <summary>
    /// The toolkit strips the leading underscore, so the generated property is
    /// NewCustomHolidayRecursAnnually.
    /// </summary>
    [ObservableProperty]
    private bool _newCustomHolidayRecursAnnually;

    [ObservableProperty]
    private HolidayTemplateRow? selectedCustomHoliday;

    [ObservableProperty]
    private NationalHolidayRow? selectedNationalHoliday;

    /// <summary>
    /// Date-picker value. UpdateSelectedHolidayDay sets it from the selected national holiday and
    /// clears it when there is none.
    /// </summary>
    [ObservableProperty]
    private DateTimeOffset? selectedHolidayDate;

    [ObservableProperty]
    private HolidayAssignmentRow? selectedHolidayDayItem;

    /// <summary>
    /// Time for a new holiday assignment, 11:00 by default. ResetHolidayAudioForm restores the same
    /// value.
    /// </summary>
    [ObservableProperty]
    private TimeSpan selectedHolidayDayTime = new(11, 0, 0);

    [ObservableProperty]
    private RecurrenceOption? selectedHolidayDayRecurrence;

    [ObservableProperty]
    private string? holidayDayStatus;

    [ObservableProperty]
    private bool isHolidaySettingsLoading;

    [ObservableProperty]
    private HolidayPresetRow? selectedHolidayPreset;

    [ObservableProperty]
    private string newHolidayPresetName = string.Empty;

    [ObservableProperty]
    private string? selectedAudioVolumeFile;

    /// <summary>
    /// Passed as the target argument to ProcessLocalFilesAsync. The default is 60.
    /// </summary>
    [ObservableProperty]
    private int selectedAudioVolumeTarget = 60;

    [ObservableProperty]
    private bool processAudioVolumeSpotifyResume = true;

    [ObservableProperty]
    private string? audioVolumeStatus;

    /// <summary>
    /// Selecting another national holiday re-derives SelectedHolidayDate. Clearing the selection
    /// also empties HolidayDayItems.
    /// </summary>
    partial void OnSelectedNationalHolidayChanged(NationalHolidayRow? value) => UpdateSelectedHolidayDay();

    /// <summary>
    /// Get-only bound lists. They are cleared and refilled in place, never replaced, so views bound
    /// at startup keep valid references.
    /// </summary>
    public ObservableCollection<ScheduleRow> Schedules { get; } = [];
    public ObservableCollection<AudioAsset> AudioAssets { get; } = [];
    public ObservableCollection<AudioOutputDevice> AudioDevices { get; } = [];
    public ObservableCollection<WeeklySchedule> ScheduleItems { get; } = [];
    public ObservableCollection<HistoryRow> History { get; } = [];
    public ObservableCollection<HolidayTemplateRow> HolidayTemplates { get; } = [];
    public ObservableCollection<HolidayAssignmentRow> HolidayDayItems { get; } = [];
    public ObservableCollection<HolidayPresetRow> HolidayPresets { get; } = [];
    public ObservableCollection<string> AudioVolumeFiles { get; } = [];
    /// <summary>
    /// Days and the two recurrence collections each copy their static definitions once per
    /// instance.
    /// </summary>
    public ObservableCollection<DayOption> Days { get; } = new(DayDefinitions);
    public ObservableCollection<RecurrenceOption> RecurrenceOptions { get; } = new(RecurrenceDefinitions);
    public ObservableCollection<RecurrenceOption> HolidayRecurrenceOptions { get; } = new(HolidayRecurrenceDefinitions);
    public ObservableCollection<NationalHolidayRow> NationalHolidays { get; } = [];

    /// <summary>
    /// A row that groups more than one item may use any recurrence. A row with one item, or no
    /// selection, gets only the 60-minute option. For example, Items.Count 1 yields a one-element
    /// array holding the every-60-minutes entry.
    /// </summary>
    public IReadOnlyList<RecurrenceOption> SelectedScheduleRecurrenceOptions =>
        SelectedSchedule is { Items.Count: > 1 }
            ? RecurrenceOptions
            : RecurrenceOptions.Where(x => x.Minutes == 60).ToArray();

    /// <summary>
    /// Keeps only the 60-minute entry, so the run-once choice is never offered here.
    /// ResetHolidayAudioForm selects its first element.
    /// </summary>
    public IReadOnlyList<RecurrenceOption> HolidayRecurrenceChoices =>
        HolidayRecurrenceOptions.Where(x => x.Minutes == 60).ToArray();

    /// <summary>
    /// True once any national holidays or holiday templates are loaded. Changes to those
    /// collections do not notify through these properties, so LoadHolidaySettingsAsync raises both
    /// changes by hand, on success and on failure.
    /// </summary>
    public bool HasCustomHolidayCalendar => NationalHolidays.Count > 0 || HolidayTemplates.Count > 0;
    public bool NationalHolidayUnavailable => !HasCustomHolidayCalendar;

    /// <summary>
    /// Alias of Settings with no notification of its own. EnsureSettingsFreshAsync therefore raises
    /// its change after replacing Settings.
    /// </summary>
    public AppSettings EditableSettings => Settings;


    /// <summary>
    /// Login and logout each pass a fixed path name to RunPathAsync.
    /// </summary>
    [RelayCommand] private Task LoginAsync() => RunPathAsync("start");
    [RelayCommand] private Task LogoutAsync() => RunPathAsync("logout");

    /// <summary>
    /// An exception from LoadAsync leaves this command before the refreshed message is shown.
    /// </summary>
    [RelayCommand]
    private async Task RefreshAsync()
    {
        await LoadAsync();
        ApplyFriendlyMessage(Strings["Message.Refreshed"]);
    }

    /// <summary>
    /// Lets the user pick files for the manual volume pass and replaces the current list with them.
    /// Files whose names fail ManualAudioSupport.IsSupportedAudioName, and files without a local
    /// path, are dropped. If nothing remains, the old list is kept untouched. Picker errors become
    /// a friendly message.
    /// </summary>
    [RelayCommand]
    private async Task AddAudioVolumeFilesAsync()
    {
        // Does nothing while IsBusy is set. ProcessAudioVolumeFilesAsync holds IsBusy for its
        // whole run, so the list cannot change under it.
        if (IsBusy)
            return;

        try
        {
            var window = GetActiveWindow();
            // Uses the same localized title and single-pattern filter as the import picker.
            // AllowMultiple lets one pick add many files.
            var files = await window.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = Strings["Picker.ImportAudio.Title"],
                AllowMultiple = true,
                FileTypeFilter =
                [
                    new FilePickerFileType(Strings["Picker.ImportAudio.FilterName"])
                    {
                        Patterns = [Strings["Picker.ImportAudio.FilterPattern"]]
                    }
                ]
            });

            // The name filter runs before TryGetLocalPath, so an unsupported file is skipped even
            // when it has a local path. The null-forgiving x! comes after the whitespace check has
            // already removed nulls.
            var paths = files
                .Where(x => ManualAudioSupport.IsSupportedAudioName(x.Name))
                .Select(x => x.TryGetLocalPath())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x!)
                .ToArray();

            if (paths.Length == 0)
                return;

            // A new pick replaces earlier picks rather than adding to them. Sorting uses only the
            // file name and ignores case, so Abc.mp3 comes before zeta.mp3 whatever folders they
            // are in.
            AudioVolumeFiles.Clear();
            foreach (string path in paths.OrderBy(Path.GetFileName, StringComparer.CurrentCultureIgnoreCase))
            {
                AudioVolumeFiles.Add(path);
            }

            // The first sorted file becomes selected, so RemoveSelectedAudioVolumeFile has a
            // target right away.
            SelectedAudioVolumeFile = AudioVolumeFiles.FirstOrDefault();

            // Here the count text is formatted in Brazilian Portuguese whatever the UI language
            // is. One file uses the singular key, and any other count uses the plural key.
            AudioVolumeStatus = AudioVolumeFiles.Count == 1
                ? Strings.Format(AppLanguage.PortugueseBrazil, "Manual.AudioVolume.OneSelected", AudioVolumeFiles.Count)
                : Strings.Format(AppLanguage.PortugueseBrazil, "Manual.AudioVolume.ManySelected", AudioVolumeFiles.Count);
        }
        catch (Exception ex)
        {
            ApplyFriendlyMessage(Strings["Manual.AudioVolume.PickerError"], ex);
        }
    }

    /// <summary>
    /// Removes the selected path, then selects the item that slid into its place, or the new last
    /// item when the last one was removed.
    /// </summary>
    [RelayCommand]
    private void RemoveSelectedAudioVolumeFile()
    {
        if (IsBusy || string.IsNullOrWhiteSpace(SelectedAudioVolumeFile))
            return;

        string selected = SelectedAudioVolumeFile;
        // IndexOf finds the first equal string. A selection that is no longer in the list makes
        // the command do nothing.
        int index = AudioVolumeFiles.IndexOf(selected);
        if (index < 0)
            return;

        AudioVolumeFiles.RemoveAt(index);
        // Example: with three files, removing index 2 leaves Count 2, and Math.Min(2, 1) selects
        // index 1. Removing index 0 of three selects the former second file, now at index 0.
        SelectedAudioVolumeFile = AudioVolumeFiles.Count > 0
            ? AudioVolumeFiles[Math.Min(index, AudioVolumeFiles.Count - 1)]
            : null;

        // An empty list clears the status. One file or several use the same Portuguese keys as the
        // picker.
        AudioVolumeStatus = AudioVolumeFiles.Count switch
        {
            0 => null,
            1 => Strings.Format(AppLanguage.PortugueseBrazil, "Manual.AudioVolume.OneSelected", AudioVolumeFiles.Count),
            _ => Strings.Format(AppLanguage.PortugueseBrazil, "Manual.AudioVolume.ManySelected", AudioVolumeFiles.Count)
        };
    }

    /// <summary>
    /// Empties the pick list, its selection and its status. Like the other list edits, it does
    /// nothing while IsBusy is set.
    /// </summary>
    [RelayCommand]
    private void ClearAudioVolumeFiles()
    {
        if (IsBusy)
            return;

        AudioVolumeFiles.Clear();
        SelectedAudioVolumeFile = null;
        AudioVolumeStatus = null;
    }

    /// <summary>
    /// After an admin confirmation, runs the replay-gain pass over a snapshot of the listed files.
    /// It then restarts the local audio task and, if the option is on, the Spotify task. Processed
    /// paths leave the list on success. A failure keeps the list and reports the error.
    /// </summary>
    [RelayCommand]
    private async Task ProcessAudioVolumeFilesAsync()
    {
        if (IsBusy || AudioVolumeFiles.Count == 0)
            return;

        // The snapshot is taken before awaiting the confirmation dialog. The paths sent to the
        // pass and later removed are therefore the ones listed when the command started.
        string[] paths = AudioVolumeFiles.ToArray();
        // A declined confirmation reports the cancellation and never sets IsBusy.
        if (!await ConfirmAdminActionAsync(Strings["Admin.AudioVolume.ConfirmTitle"]))
        {
            ApplyFriendlyMessage(Strings["Admin.ActionCancelled"]);
            return;
        }

        // Set only after confirmation. The finally block resets it, so an exception from the pass
        // or the task restarts does not leave the list commands blocked.
        IsBusy = true;

        try
        {
            // The result carries counts of processed, already-within-target and failed files,
            // which fill the detail status below.
            AudioMigrationResult result = await _replayGain.ProcessLocalFilesAsync(paths, SelectedAudioVolumeTarget);
            await _sessions.RestartLocalAudioTaskAsync();

            // The Spotify task starts only when the resume option is on. The local audio task is
            // restarted either way.
            if (ProcessAudioVolumeSpotifyResume)
                await _sessions.StartSpotifyTaskAsync();

            ApplyFriendlyMessage(Strings["Manual.AudioVolume.Success"]);
            // Shows the three counts in the order processed, already within target, failed.
            AudioVolumeStatus = Strings.Format(
                "Manual.AudioVolume.SuccessDetails",
                result.Processed,
                result.AlreadyWithinTarget,
                result.Failed);

            // Every snapshotted path is removed, including files the result counts as failed, so a
            // retry needs a new pick.
            foreach (string path in paths)
                AudioVolumeFiles.Remove(path);

            SelectedAudioVolumeFile = AudioVolumeFiles.FirstOrDefault();
        }
        catch (Exception ex)
        {
            ApplyFriendlyMessage(BuildFriendlyError(Strings["Manual.AudioVolume.Error"], ex), ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Shows the import picker and forwards each local path to ImportAudioPathsAsync. No
    /// supported-name filter is applied here. It is not a command itself; ImportAudioAsync wraps
    /// it.
    /// </summary>
    private async Task AddAudioAsync()
    {
        try
        {
            var window = GetActiveWindow();
            var files = await window.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = Strings["Picker.ImportAudio.Title"],
                AllowMultiple = true,
                FileTypeFilter =
                [
                    new FilePickerFileType(Strings["Picker.ImportAudio.FilterName"])
                    {
                        Patterns = [Strings["Picker.ImportAudio.FilterPattern"]]
                    }
                ]
            });

            var paths = files
                .Select(x => x.TryGetLocalPath())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x!)
                .ToArray();

            await ImportAudioPathsAsync(paths);
        }
        catch (Exception ex)
        {
            ApplyFriendlyMessage(Strings["Message.ImportError"], ex);
        }
    }

    /// <summary>
    /// The command form of the overload, passing true.
    /// </summary>
    [RelayCommand]
    private Task DetectMediaSessionsAsync() => DetectMediaSessionsAsync(true);

    /// <summary>
    /// AddAudioAsync catches its own exceptions, so backup metrics are refreshed even after a
    /// failed import.
    /// </summary>
    [RelayCommand]
    private async Task ImportAudioAsync()
    {
        await AddAudioAsync();
        await RefreshBackupMetricsAsync();
    }

    /// <summary>
    /// Needs a selected asset and a danger confirmation. After the delete, LoadAsync reloads the
    /// data before the success message is shown.
    /// </summary>
    [RelayCommand]
    private async Task DeleteSelectedAudioAsync()
    {
        if (SelectedAudio is null)
            return;

        if (!await ConfirmDangerActionAsync(Strings["Admin.Confirm.DeleteAudio.Title"], "Danger.DeleteAudio"))
            return;

        try
        {
            // SelectedAudio is read again after the confirmation await. The id used is the one
            // selected at this point.
            await _sessions.DeleteAudioAssetAsync(SelectedAudio.Id);
            await LoadAsync();
            ApplyFriendlyMessage(Strings["Message.AudioDeleted"]);
        }
        catch (Exception ex)
        {
            ApplyFriendlyMessage(BuildFriendlyError(Strings["Message.AudioDeleteError"], ex), ex);
        }
    }

    /// <summary>
    /// Opens the password dialog over the active window. The confirmation shows only when the
    /// dialog returns true and the service reports that a password is set. Cancelling shows
    /// nothing.
    /// </summary>
    [RelayCommand]
    private async Task ConfigureAdminPasswordAsync()
    {
        var window = GetActiveWindow();
        var dialog = new AdminPasswordDialog(_adminPassword);
        var dialogResult = await dialog.ShowDialog<bool?>(window);

        if (dialogResult == true && _adminPassword.IsPasswordSet)
        {
            ApplyFriendlyMessage(Strings["Admin.Messages.PasswordSet"]);
        }
    }

    /// <summary>
    /// Creates a schedule for the checked days at NewHour:NewMinute, with the chosen recurrence and
    /// device, then reloads and reports the result. With no audio selected, SelectedAudio!.Id
    /// throws a NullReferenceException inside the try, and the catch turns it into the save-error
    /// message.
    /// </summary>
    [RelayCommand]
    private async Task AddScheduleAsync()
    {
        try
        {
            await EnsureSettingsFreshAsync();

            // With no day checked, an empty array is passed, and the session service decides how
            // to handle it.
            var days = Days
                .Where(x => x.IsSelected)
                .Select(x => x.Value)
                .ToArray();

            await _sessions.CreateScheduleAsync(
                SelectedAudio!.Id,
                days,
                new TimeOnly(NewHour, NewMinute),
                RecurrenceMinutes ?? 0,
                SelectedDevice);

            await LoadAsync();
            // Lists the checked day names in the current language and pads the minute to two
            // digits, so hour 8 and minute 5 read as 8 and 05.
            ApplyFriendlyMessage(_strings.Format(
                "Message.ScheduleSaved",
                LocalizedDayNames.SelectedLabels(Days, _strings.CurrentLanguage),
                NewHour,
                NewMinute.ToString("00")));
        }
        catch (Exception ex)
        {
            ApplyFriendlyMessage(BuildFriendlyError(Strings["Message.ScheduleSaveError"], ex), ex);
        }
    }

    /// <summary>
    /// Flips the enabled state of the whole grouped configuration through its
    /// EffectiveConfigurationId. It then rebuilds only the schedule and history lists, and the new
    /// state picks the message.
    /// </summary>
    [RelayCommand]
    private async Task ToggleSelectedScheduleAsync()
    {
        if (SelectedSchedule is null)
            return;

        try
        {
            // The new state is the negation of the row's representative Schedule.
            bool enabled = !SelectedSchedule.Schedule.IsEnabled;
            await _sessions.ToggleScheduleAsync(SelectedSchedule.Schedule.EffectiveConfigurationId, enabled);
            await LoadSchedulesAsync();
            ApplyFriendlyMessage(enabled ? Strings["Message.ScheduleEnabled"] : Strings["Message.SchedulePaused"]);
        }
        catch (Exception ex)
        {
            ApplyFriendlyMessage(BuildFriendlyError(Strings["Message.ScheduleChangeError"], ex), ex);
        }
    }

    [RelayCommand]
    private async Task ToggleSelectedScheduleSpotifyResumeAsync()
    {
        if (SelectedSchedule is null)
            return;

        try
        {
            // Reads the flag from the row itself, not from its Schedule, and negates it to get the
            // requested state.
            bool enabled = !SelectedSchedule.ResumeSpotifyAfterLocalFinish;
            await _sessions.ToggleScheduleSpotifyResumeAsync(SelectedSchedule.Schedule.EffectiveConfigurationId, enabled);
            await LoadSchedulesAsync();
            ApplyFriendlyMessage(enabled ? Strings["Message.ScheduleResumeEnabled"] : Strings["Message.ScheduleResumeDisabled"]);
        }
        catch (Exception ex)
        {
            ApplyFriendlyMessage(BuildFriendlyError(Strings["Message.ScheduleResumeChangeError"], ex), ex);
        }
    }

    /// <summary>
    /// After the danger confirmation, deletes by configuration id, so the whole grouped row goes,
    /// then rebuilds only the schedule and history lists.
    /// </summary>
    [RelayCommand]
    private async Task DeleteSelectedScheduleAsync()
    {
        if (SelectedSchedule is null)
            return;

        if (!await ConfirmDangerActionAsync(Strings["Admin.Confirm.DeleteSchedule.Title"], "Danger.DeleteSchedule"))
            return;

        try
        {
            await _sessions.DeleteScheduleAsync(SelectedSchedule.Schedule.EffectiveConfigurationId);
            await LoadSchedulesAsync();
            ApplyFriendlyMessage(Strings["Message.ScheduleDeleted"]);
        }
        catch (Exception ex)
        {
            ApplyFriendlyMessage(BuildFriendlyError(Strings["Message.ScheduleDeleteError"], ex), ex);
        }
    }

    /// <summary>
    /// Plays the selected asset on the selected device at a fixed volume of 55, then reloads and
    /// reports the asset's replay-gain status. ResumeSpotifyAfterTest is read once, before IsBusy
    /// is set, so a later toggle does not affect this run.
    /// </summary>
    [RelayCommand]
    private async Task TestSelectedAudioAsync()
    {
        if (SelectedAudio is null)
            return;

        await EnsureSettingsFreshAsync();

        const double testVolume = 55;
        bool useSpotifyResume = ResumeSpotifyAfterTest;
        IsBusy = true;

        try
        {
            await _sessions.TestPlaybackAsync(
                SelectedAudio.Id,
                SelectedDevice,
                testVolume,
                useSpotifyResume);
            await LoadAsync();
            // SelectedAudio is read after LoadAsync, so the status comes from whatever is selected
            // after the reload. WithinTarget maps to a localized message, and any other status
            // prints its enum name.
            string currentStatus = SelectedAudio.ReplayGainStatus == ReplayGainStatus.WithinTarget
                ? Strings["Message.AudioWithinTarget"]
                : SelectedAudio.ReplayGainStatus.ToString();
            ApplyFriendlyMessage(Strings.Format("Message.TestFinished", SelectedAudio.DisplayName, testVolume, currentStatus));
        }
        catch (Exception ex)
        {
            ApplyFriendlyMessage(BuildFriendlyError(Strings["Message.TestError"], ex), ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Snapshots Settings, forces fixed radio values, copies the form fields in, normalizes and
    /// saves. It then uses the snapshot to decide whether to restart the scheduler and change the
    /// morning shuffle task.
    /// </summary>
    [RelayCommand]
    private async Task SaveSettingsAsync()
    {
        try
        {
            // The clone is the baseline for every before-and-after check below. Without it, those
            // checks would compare Settings with itself.
            var previousSettings = Settings.Clone();

            // These four values are overwritten on every save, whatever was stored before.
            Settings.RadioHost = "localhost";
            Settings.RadioPort = 8080;
            Settings.RadioPassword = null;
            Settings.PollingIntervalSeconds = 1;


            // Must be computed before the copy on the next line. After it, both sides would always
            // be equal.
            bool autoEqualizeChanged = AutoEqualizeWhenSpotifyDucks != Settings.AutoEqualizeWhenSpotifyDucks;

            Settings.AutoEqualizeWhenSpotifyDucks = AutoEqualizeWhenSpotifyDucks;
            Settings.PauseLocalMusicWhenSpotifyPlays = PauseLocalMusicWhenSpotifyPlays;
            Settings.ShowSpotifyStatus = ShowSpotifyStatus;
            Settings.MaximumVolume = MaximumVolume;
            Settings.ReplayGainDefaultLufs = ReplayGainDefaultLufs;
            Settings.ReplayGainMaximumBoost = ReplayGainMaximumBoost;
            Settings.ReplayGainMaximumPaek = ReplayGainMaximumPaek;
            Settings.DailyMorningShuffle = DailyMorningShuffle;
            Settings.MorningShuffleTime = TimeOnly.FromTimeSpan(MorningShuffleTime);
            Settings.RunInBackgroundOnClose = RunInBackgroundOnClose;
            // Normalize runs after all fields are copied and before the save, so any adjustment it
            // makes is what gets stored and compared.
            Settings.Normalize();

            await _settingsService.SaveAsync(Settings);
            await LoadDevicesOnly();

            // NeedsSchedulerRestart compares the old and new settings to decide whether the
            // scheduler task restarts.
            if (NeedsSchedulerRestart(previousSettings, Settings))
            {
                await _sessions.RestartRadioFitSchedulerTaskAsync();
            }

            // Turning the shuffle off deletes its task. Turning it on, or changing its time while
            // it is on, saves the task with the new time. Otherwise the task is left alone. For
            // example, changing an enabled shuffle from 08:00 to 07:30 saves a task for 07:30.
            if (!Settings.DailyMorningShuffle && previousSettings.DailyMorningShuffle)
            {
                await _sessions.DeleteDailyMorningShuffleTaskAsync();
            }
            else if (Settings.DailyMorningShuffle &&
                     (!previousSettings.DailyMorningShuffle || previousSettings.MorningShuffleTime != Settings.MorningShuffleTime))
            {
                await _sessions.SaveDailyMorningShuffleTaskAsync(Settings.MorningShuffleTime);
            }

            ApplyFriendlyMessage(autoEqualizeChanged
                ? Strings["Message.Settings.SavedWithAutoEqualize"]
                : Strings["Message.Settings.Saved"]);
        }
        catch (Exception ex)
        {
            ApplyFriendlyMessage(BuildFriendlyError(Strings["Message.Settings.SaveError"], ex), ex);
        }
    }

    /// <summary>
    /// Replaces Settings with a fresh load, which drops unsaved edits made directly on the old
    /// object. The generated setter notifies Settings, and EditableSettings is notified by hand.
    /// </summary>
    private async Task EnsureSettingsFreshAsync()
    {
        Settings = await _settingsService.LoadAsync();
        OnPropertyChanged(nameof(EditableSettings));
    }

    /// <summary>
    /// Rebuilds schedule rows and history from the cached _schedules and _audioAssets fields
    /// without fetching them again. It makes one row per EffectiveConfigurationId, newest
    /// CreatedAtUtc first, with the items sorted by day and then time.
    /// </summary>
    private async Task LoadSchedulesAsync()
    {
        await EnsureSettingsFreshAsync();
        // ToDictionary throws if two assets share an Id. The exception then ends in the calling
        // command's catch.
        var audioNames = _audioAssets.ToDictionary(x => x.Id, x => x.DisplayName);
        // Captured before the list is cleared, so the same configuration can be reselected after
        // the rebuild.
        Guid? selectedId = SelectedSchedule?.Schedule.EffectiveConfigurationId;

        Schedules.Clear();
        // The row's audio name comes from the group's first item in _schedules order, not the
        // sorted order. Missing assets fall back to a fixed Portuguese label.
        foreach (ScheduleRow row in _schedules
                     .GroupBy(x => x.EffectiveConfigurationId)
                     .Select(group => new ScheduleRow(
                     group.OrderBy(x => x.DayOfWeek).ThenBy(x => x.LocalTime).ToArray(),
                     audioNames.GetValueOrDefault(group.First().AudioAssetId, "Áudio ausente")))
                     .OrderByDescending(x => x.Schedule.CreatedAtUtc))
        {
            Schedules.Add(row);
        }

        // Reselects the remembered configuration, or the first row when it is gone or nothing was
        // selected. An empty list leaves the selection null.
        SelectedSchedule = selectedId is null
            ? Schedules.FirstOrDefault()
            : Schedules.FirstOrDefault(x => x.Schedule.EffectiveConfigurationId == selectedId.Value) ?? Schedules.FirstOrDefault();
        // History is trimmed to 25 entries before 25 are listed, so stored history and the shown
        // list share the same cap.
        await _history.TrimAsync(25, CancellationToken.None);
        IReadOnlyList<PlaybackHistoryEntry> entries = await _history.ListAsync(25, CancellationToken.None);

        History.Clear();
        foreach (PlaybackHistoryEntry entry in entries)
        {
            History.Add(new HistoryRow(entry, audioNames.GetValueOrDefault(entry.AudioAssetId, "Áudio removido")));
        }
    }

    /// <summary>
    /// Reloads holiday templates, presets, upcoming national holidays and assignments, then
    /// reselects items by id or date. On failure it clears the holiday lists and selections, writes
    /// the error to HolidayDayStatus and rethrows, so the caller's catch also runs.
    /// </summary>
    private async Task LoadHolidaySettingsAsync()
    {
        try
        {
            // Selections are remembered by id or date before the lists are rebuilt. The rows are
            // new objects, so the old references would not match.
            Guid? selectedHolidayAudioId = SelectedHolidayAudio?.Id;
            Guid? selectedCustomHolidayId = SelectedCustomHoliday?.Id;
            DateOnly? selectedNationalHolidayDate = SelectedNationalHoliday?.Holiday.Date;
            Guid? selectedHolidayDayItemId = SelectedHolidayDayItem?.Assignment.Id;
            Guid? selectedHolidayPresetId = SelectedHolidayPreset?.PresetId;

            await _holidaySchedule.ExpireLegacyAssignmentsAsync(CancellationToken.None);
            (IReadOnlyList<HolidayScheduleTemplate> templates, IReadOnlyList<HolidayAssignment> assignments) = await _holidaySchedule.GetSettingsAsync();
            var audioNames = _audioAssets.ToDictionary(x => x.Id, x => x.DisplayName);
            // Templates are ordered by time and then display order. templateRowsById lets
            // assignments and custom days find their template row, and ToDictionary throws on a
            // duplicate template id.
            var templateRows = templates
                .OrderBy(x => x.LocalTime)
                .ThenBy(x => x.DisplayOrder)
                .Select(x => new HolidayTemplateRow(x, audioNames.GetValueOrDefault(x.AudioAssetId, "Áudio ausente")))
                .ToArray();
            var templateRowsById = templateRows.ToDictionary(x => x.Id);

            HolidayTemplates.Clear();
            foreach (HolidayTemplateRow row in templateRows)
                HolidayTemplates.Add(row);

            HolidayPresets.Clear();
            // Presets are listed by name, ignoring case. Each row summary joins its items' audio
            // names in sort order, uses a missing-audio label for unknown assets, and uses an
            // empty-preset label when the preset has no items.
            foreach (HolidayProgramPreset preset in Settings.HolidayProgramPresets.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                var sortedItems = preset.Items
                    .OrderBy(x => x.SortOrder)
                    .ThenBy(x => x.AudioAssetId)
                    .ToArray();
                HolidayPresets.Add(new HolidayPresetRow(
                    preset,
                    sortedItems.Length == 0
                        ? Strings["HolidayAudio.Preset.Empty"]
                        : string.Join(", ", sortedItems.Select(item => audioNames.GetValueOrDefault(item.AudioAssetId, Strings["Schedule.MissingAudio"])))));
            }

            var today = DateOnly.FromDateTime(DateTime.Today);
            // Custom days are expanded into dated occurrences counted from today. When two
            // occurrences fall on the same date, the first one wins.
            var customByDate = _holidaySchedule.GetCustomHolidayOccurrences(Settings.HolidayCustomDays, today)
                .GroupBy(x => x.Date)
                .ToDictionary(x => x.Key, x => x.First());
            // Counts enabled assignments per date. A date with only disabled assignments is
            // absent, so GetValueOrDefault later reads 0 for it.
            var holidayCounts = assignments
                .Where(x => x.IsEnabled)
                .GroupBy(x => x.LocalDate)
                .ToDictionary(x => x.Key, x => x.Count());
            var presetItems = HolidayPresets.SelectMany(x => x.Items).ToArray();
            var combinedDates = customByDate.Keys
                .Concat(_nationalHolidays.Where(x => x.Date >= today).Select(x => x.Date))
                .ToHashSet();

            // A remembered id that is no longer present leaves the selection null.
            SelectedCustomHoliday = selectedCustomHolidayId is null
                ? null
                : templateRowsById.GetValueOrDefault(selectedCustomHolidayId.Value);
            SelectedHolidayPreset = selectedHolidayPresetId is null
                ? null
                : HolidayPresets.FirstOrDefault(x => x.PresetId == selectedHolidayPresetId.Value);

            NationalHolidays.Clear();
            // Only holidays dated today or later are shown, in date order.
            foreach (NationalHoliday holiday in _nationalHolidays.Where(x => x.Date >= today).OrderBy(x => x.Date))
            {
                CustomHolidayOccurrence? custom = customByDate.GetValueOrDefault(holiday.Date);
                // Without a custom day, exactly one enabled assignment reads as fixed, and any
                // other count reads as daily. With a custom day, a missing preset id reads as
                // fixed; otherwise the preset's name is used, or a missing label if the preset is
                // gone. For example, two enabled assignments and no custom day give the daily
                // label.
                string programName = custom is null
                    ? (holidayCounts.GetValueOrDefault(holiday.Date) == 1
                        ? Strings["HolidayAudio.Program.Fixed"]
                        : Strings["HolidayAudio.Program.Daily"])
                    : (custom.HolidayPresetId is null
                        ? Strings["HolidayAudio.Program.Fixed"]
                        : Settings.HolidayProgramPresets
                            .FirstOrDefault(x => x.Id == custom.HolidayPresetId.Value)?.Name
                          ?? Strings["HolidayAudio.Program.Missing"]);
                // With a custom day, the date has hours when it has any enabled assignment.
                // Without one, the service resolves assignments for the date once for each preset
                // that has items, and the result is true if any call returns at least one.
                bool hasScheduledHours = custom is not null
                    ? holidayCounts.GetValueOrDefault(holiday.Date) > 0
                    : HolidayPresets
                        .Where(x => x.Items.Count > 0)
                        .Any(preset => _holidaySchedule.ResolveProgramAssignments(
                            today,
                            holiday.Date,
                            custom,
                            Settings.HolidayProgramPresets,
                            presetItems,
                            templateRowsById.Values.Select(row => row.Template)).Count > 0);
                // The audio column shows the default-program label without a custom day and the
                // fixed label when the custom day has no template. Otherwise it shows the
                // template's audio name, or a missing-audio label when the template is gone.
                string audioName = custom is null
                    ? Strings["HolidayAudio.Program.DefaultProgram"]
                    : (custom.TemplateId is null
                        ? Strings["HolidayAudio.Program.Fixed"]
                        : templateRowsById.GetValueOrDefault(custom.TemplateId.Value)?.AudioName ?? Strings["Schedule.MissingAudio"]);
                NationalHolidays.Add(new NationalHolidayRow(
                    holiday,
                    custom is not null,
                    hasScheduledHours ? Strings["HolidayAudio.Status.Selected"] : Strings["HolidayAudio.Status.Missing"],
                    audioName,
                    programName,
                    hasScheduledHours));
            }

            // Setting this runs OnSelectedNationalHolidayChanged, which updates
            // SelectedHolidayDate. When the result is null, that handler also empties
            // HolidayDayItems, which is then refilled below.
            SelectedNationalHoliday = selectedNationalHolidayDate is null
                ? null
                : NationalHolidays.FirstOrDefault(x => x.Holiday.Date == selectedNationalHolidayDate.Value);

            HolidayDayItems.Clear();
            // Sorted by date, time and display order. Assignments whose template is not among the
            // loaded templates are dropped.
            foreach (HolidayAssignmentRow row in assignments
                         .OrderBy(x => x.LocalDate)
                         .ThenBy(x => x.LocalTime)
                         .ThenBy(x => x.DisplayOrder)
                         .Select(x =>
                         {
                             HolidayTemplateRow? template = templateRowsById.GetValueOrDefault(x.TemplateId);
                             return template is null ? null : new HolidayAssignmentRow(x, template.Template, template.AudioName);
                         })
                         .Where(x => x is not null)
                         .Cast<HolidayAssignmentRow>())
            {
                HolidayDayItems.Add(row);
            }

            SelectedHolidayDayItem = selectedHolidayDayItemId is null
                ? null
                : HolidayDayItems.FirstOrDefault(x => x.Assignment.Id == selectedHolidayDayItemId.Value);
            // Looked up in the bound AudioAssets collection, not in _audioAssets.
            SelectedHolidayAudio = selectedHolidayAudioId is null
                ? null
                : AudioAssets.FirstOrDefault(x => x.Id == selectedHolidayAudioId.Value);
            // Runs after HolidayDayItems is filled. With no national holiday selected, it empties
            // the list that was just built.
            UpdateSelectedHolidayDay();
            OnPropertyChanged(nameof(HasCustomHolidayCalendar));
            OnPropertyChanged(nameof(NationalHolidayUnavailable));
        }
        catch (Exception ex)
        {
            // Clears every holiday list and selection so no partial data remains, then sets the
            // status and rethrows.
            HolidayTemplates.Clear();
            HolidayDayItems.Clear();
            HolidayPresets.Clear();
            NationalHolidays.Clear();
            SelectedCustomHoliday = null;
            SelectedNationalHoliday = null;
            SelectedHolidayDate = null;
            SelectedHolidayDayItem = null;
            HolidayDayStatus = BuildFriendlyError(Strings["HolidayAudio.Error.Load"], ex);
            OnPropertyChanged(nameof(HasCustomHolidayCalendar));
            OnPropertyChanged(nameof(NationalHolidayUnavailable));
            throw;
        }
    }

    /// <summary>
    /// Loads the current year's holidays into _nationalHolidays. In December it also starts a fetch
    /// for the next year on a background task that is not awaited.
    /// </summary>
    private async Task LoadNationalHolidaysAsync()
    {
        var currentYear = DateTime.Today.Year;
        await _holidays.GetHolidaysAsync(currentYear);
        if (DateTime.Today.Month == 12)
            _ = Task.Run(() => _holidays.GetHolidaysAsync(currentYear + 1));

        _nationalHolidays = await _holidays.GetHolidaysAsync(DateTime.Today.Year);
    }

    /// <summary>
    /// Copies the selected national holiday into SelectedHolidayDate. With no selection, it clears
    /// the date and HolidayDayItems.
    /// </summary>
    private void UpdateSelectedHolidayDay()
    {
        if (SelectedNationalHoliday is null)
        {
            SelectedHolidayDate = null;
            HolidayDayItems.Clear();
            return;
        }

        // ToDateTime(default) gives midnight and SpecifyKind marks it Unspecified, so a holiday
        // date D reaches the picker as D at 00:00 with no time-zone kind.
        SelectedHolidayDate = DateTime.SpecifyKind(SelectedNationalHoliday.Holiday.Date.ToDateTime(default), DateTimeKind.Unspecified);
    }

    /// <summary>
    /// Resolves the program assignments for a date, counted from today, and wraps each one in a row
    /// with its template and audio name. Assignments whose template id is not in templateRows are
    /// dropped.
    /// </summary>
    private HolidayAssignmentRow[] BuildHolidayDayRows(
        DateOnly date,
        TaltaVio.Core.CustomHolidayOccurrence? custom,
        IReadOnlyList<TaltaVio.Core.HolidayProgramPreset> presets,
        IReadOnlyList<TaltaVio.Core.HolidayProgramPresetItem> presetItems,
        IReadOnlyDictionary<Guid, HolidayTemplateRow> templateRows)
    {
        return _holidaySchedule.ResolveProgramAssignments(
                DateOnly.FromDateTime(DateTime.Today),
                date,
                custom,
                presets,
                presetItems,
                templateRows.Values.Select(x => x.Template))
            .Select(x =>
            {
                if (!templateRows.TryGetValue(x.TemplateId, out HolidayTemplateRow? template))
                    return null;

                return new HolidayAssignmentRow(
                    x,
                    template.Template,
                    template.AudioName);
            })
            .Where(x => x is not null)
            .Cast<HolidayAssignmentRow>()
            .ToArray();
    }

    /// <summary>
    /// Both holiday add commands share ApplyHolidayDatePolicyAsync and differ only in the flag they
    /// pass.
    /// </summary>
    [RelayCommand]
    private Task AddCustomHolidayAsync() => ApplyHolidayDatePolicyAsync(applyDailyProgram: false);

    [RelayCommand]
    private async Task DeleteSelectedCustomHolidayAsync()
    {
        if (SelectedNationalHoliday is null)
            return;

        await Task.CompletedTask;
    }

    /// <summary>
    /// Returns the holiday form to its defaults: first audio asset, 11:00, first holiday recurrence
    /// choice, no preset, empty preset name and no status.
    /// </summary>
    [RelayCommand]
    private void ResetHolidayAudioForm()
    {
        SelectedHolidayAudio = AudioAssets.FirstOrDefault();
        SelectedHolidayDayTime = new TimeSpan(11, 0, 0);
        SelectedHolidayDayRecurrence = HolidayRecurrenceChoices.FirstOrDefault();
        SelectedHolidayPreset = null;
        NewHolidayPresetName = string.Empty;
        HolidayDayStatus = null;
    }

    [RelayCommand]
    private Task AddHolidayAudioToDayAsync() => ApplyHolidayDatePolicyAsync(applyDailyProgram: true);

    /// <summary>
    /// Adds one assignment for the selected date with the chosen audio, time and recurrence
    /// minutes. If any of the four selections is missing, the command does nothing.
    /// </summary>
    [RelayCommand]
    private async Task SaveHolidayDayBehaviorAsync()
    {
        if (SelectedNationalHoliday is null ||
            SelectedHolidayDate is null ||
            SelectedHolidayAudio is null ||
            SelectedHolidayDayRecurrence is null)
        {
            return;
        }

        try
        {
            // The day comes from the picker value. UpdateSelectedHolidayDay sets that value from
            // the selected national holiday.
            var day = DateOnly.FromDateTime(SelectedHolidayDate.Value.Date);
            await _holidaySchedule.AddAssignmentAsync(
                day,
                SelectedHolidayAudio.Id,
                TimeOnly.FromTimeSpan(SelectedHolidayDayTime),
                SelectedHolidayDayRecurrence.Minutes);
            await LoadHolidaySettingsAsync();
            // hh\:mm escapes the colon for TimeSpan formatting, so 11:00 shows as 11:00. A value
            // of a day or more drops its day part.
            HolidayDayStatus = Strings.Format("HolidayAudio.Status.Added", SelectedHolidayDayTime.ToString(@"hh\:mm"));
        }
        catch (Exception ex)
        {
            HolidayDayStatus = BuildFriendlyError(Strings["HolidayAudio.Error.AddHour"], ex);
        }
    }

    /// <summary>
    /// Deletes the selected assignment by id and reloads. Errors go to HolidayDayStatus, not to the
    /// friendly message.
    /// </summary>
    [RelayCommand]
    private async Task DeleteSelectedHolidayDayItemAsync()
    {
        if (SelectedHolidayDayItem is null)
            return;

        try
        {
            await _holidaySchedule.DeleteAssignmentAsync(SelectedHolidayDayItem.Assignment.Id);
            await LoadHolidaySettingsAsync();
        }
        catch (Exception ex)
        {
            HolidayDayStatus = BuildFriendlyError(Strings["HolidayAudio.Error.RemoveHour"], ex);
        }
    }

    /// <summary>
    /// Plays the selected assignment's audio at a fixed volume of 55 on the selected device, then
    /// reloads the holiday lists before the message is shown.
    /// </summary>
    [RelayCommand]
    private async Task TestSelectedHolidayDayAudioAsync()
    {
        if (SelectedHolidayDayItem is null)
            return;

        await EnsureSettingsFreshAsync();

        const double testVolume = 55;
        IsBusy = true;

        try
        {
            await _sessions.TestPlaybackAsync(
                SelectedHolidayDayItem.Assignment.AudioAssetId,
                SelectedDevice,
                testVolume,
                ResumeSpotifyAfterTest);
            await LoadHolidaySettingsAsync();
            ApplyFriendlyMessage(Strings.Format("HolidayAudio.Status.Tested", SelectedHolidayDayItem.AudioName));
        }
        catch (Exception ex)
        {
            HolidayDayStatus = BuildFriendlyError(Strings["HolidayAudio.Error.Test"], ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Creates an empty preset named from the form. A blank name falls back to the selected
    /// holiday's name, and then to the word Preset. Existing empty presets, and any preset with the
    /// same name ignoring case, are removed first, so the new one replaces them.
    /// </summary>
    [RelayCommand]
    private async Task SaveHolidayDayAsPresetAsync()
    {
        try
        {
            await EnsureSettingsFreshAsync();
            string presetName = string.IsNullOrWhiteSpace(NewHolidayPresetName)
                ? (SelectedNationalHoliday?.Holiday.Name ?? "Preset")
                : NewHolidayPresetName.Trim();

            if (Settings.HolidayProgramPresets.Any(x => x.Items.Count == 0))
                Settings.HolidayProgramPresets.RemoveAll(x => x.Items.Count == 0);
            Settings.HolidayProgramPresets.RemoveAll(x => string.Equals(x.Name, presetName, StringComparison.CurrentCultureIgnoreCase));
            var nextPreset = new HolidayProgramPreset
            {
                Name = presetName,
                UpdatedAtUtc = DateTimeOffset.UtcNow
            };

            Settings.HolidayProgramPresets.Add(nextPreset);
            Settings.Normalize();
            await _settingsService.SaveAsync(Settings);
            NewHolidayPresetName = string.Empty;
            await LoadHolidaySettingsAsync();
            // Reselects by the new preset's Id, because the reload rebuilt every row.
            SelectedHolidayPreset = HolidayPresets.FirstOrDefault(x => x.PresetId == nextPreset.Id);

            ApplyFriendlyMessage(Strings["HolidayAudio.Status.PresetCreatedEmpty"]);
        }
        catch (Exception ex)
        {
            HolidayDayStatus = BuildFriendlyError(Strings["HolidayAudio.Error.SavePreset"], ex);
        }
    }

    /// <summary>
    /// Clears the selected holiday's assignments, applies the selected preset to that date, and
    /// then passes the same preset to ApplyDefaultHolidayProgramAndApplyAsync. Without a holiday, a
    /// preset, or any holiday recurrence choice, it returns without a message.
    /// </summary>
    private async Task ApplyHolidayDatePolicyAsync(bool applyDailyProgram)
    {
        if (SelectedNationalHoliday is null || HolidayRecurrenceChoices.Count == 0)
            return;

        try
        {
            HolidayPresetRow? selectedPreset = SelectedHolidayPreset;
            if (selectedPreset is null)
                return;

            await _holidaySchedule.ClearAssignmentsAsync(SelectedNationalHoliday.Holiday.Date);
            await _holidaySchedule.ApplyPresetForDateAsync(SelectedNationalHoliday.Holiday.Date, selectedPreset.PresetId);
            await ApplyDefaultHolidayProgramAndApplyAsync(selectedPreset.PresetId);

            ApplyFriendlyMessage(Strings.Format("HolidayAudio.Status.PresetApplied", selectedPreset.Name));
        }
        catch (Exception ex)
        {
            HolidayDayStatus = BuildFriendlyError(Strings["HolidayAudio.Error.Save"], ex);
        }
    }

    /// <summary>
    /// Applies the selected preset to the selected holiday's date without clearing it first, then
    /// reloads. If either selection is missing, it shows a prompt instead.
    /// </summary>
    [RelayCommand]
    private async Task ApplyHolidayProgramPresetAsync()
    {
        if (SelectedNationalHoliday is null || SelectedHolidayPreset is null)
        {
            HolidayDayStatus = Strings["HolidayAudio.Status.ChooseProgram"];
            return;
        }

        try
        {
            await _holidaySchedule.ApplyPresetForDateAsync(SelectedNationalHoliday.Holiday.Date, SelectedHolidayPreset.PresetId);
            await LoadHolidaySettingsAsync();
            ApplyFriendlyMessage(Strings.Format("HolidayAudio.Status.PresetApplied", SelectedHolidayPreset.Name));
        }
        catch (Exception ex)
        {
            HolidayDayStatus = BuildFriendlyError(Strings["HolidayAudio.Error.Save"], ex);
        }
    }

    /// <summary>
    /// Removes the preset from freshly loaded settings and unlinks every custom day that pointed at
    /// it. Custom days left with neither a template nor a preset are dropped, then the settings are
    /// saved and the lists reloaded.
    /// </summary>
    [RelayCommand]
    private async Task DeleteHolidayProgramPresetAsync()
    {
        if (SelectedHolidayPreset is null)
        {
            HolidayDayStatus = Strings["HolidayAudio.Status.ChooseProgramToDelete"];
            return;
        }

        try
        {
            await EnsureSettingsFreshAsync();

            // Id and name are copied before the reload, which rebuilds SelectedHolidayPreset and
            // leaves it null once the preset is gone.
            Guid presetId = SelectedHolidayPreset.PresetId;
            string presetName = SelectedHolidayPreset.Name;
            Settings.HolidayProgramPresets.RemoveAll(x => x.Id == presetId);
            foreach (HolidayCustomDay customDay in Settings.HolidayCustomDays.Where(x => x.HolidayPresetId == presetId))
                customDay.HolidayPresetId = null;

            // A custom day with a template survives with a null preset. For example, a day with a
            // template and this preset keeps its template, while a day with only this preset is
            // removed.
            Settings.HolidayCustomDays.RemoveAll(x => x.TemplateId is null && x.HolidayPresetId is null);

            Settings.Normalize();
            await _settingsService.SaveAsync(Settings);
            await LoadHolidaySettingsAsync();
            // With the preset deleted, both branches yield null.
            SelectedHolidayPreset = SelectedHolidayPreset is null
                ? null
                : HolidayPresets.FirstOrDefault(x => x.PresetId == SelectedHolidayPreset.PresetId);
            ApplyFriendlyMessage(Strings.Format("HolidayAudio.Status.PresetDeleted", presetName));
        }
        catch (Exception ex)
        {
            HolidayDayStatus = BuildFriendlyError(Strings["HolidayAudio.Error.DeletePreset"], ex);
        }
    }
}
