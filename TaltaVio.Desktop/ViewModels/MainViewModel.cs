/*
 * Acts as the main desktop view model: it holds injected services, seeds form defaults, and
 * exposes observable state and commands for schedules, holidays, audio batches and manager login.
 * InitializeAsync sets up storage, calls RefreshAsync, then revalidates the session. Login, logout
 * and revalidation all pass their result to ApplyAuthentication. ApplyAuthentication works out the
 * authenticated and offline flags, updates the status texts, and raises AuthenticationChanged only
 * when one of those flags changes. The batch volume picker adds WAV/MP3 paths to AudioVolumeFiles,
 * skipping any path already in the list.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TaltaVio.Core;
using TaltaVio.Desktop.Services;
using System.Collections.ObjectModel;

namespace TaltaVio.Desktop.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Each service is injected through the constructor and kept read-only for the life of the view
    /// model.
    /// </summary>
    private readonly IRadioRepository repository; private readonly IAudioLibrary audioLibrary; private readonly IAudioPlayer audioPlayer;
    private readonly IAudioVolumeProcessor audioVolumeProcessor;
    private readonly IMediaSessionController mediaSessions;
    private readonly IBackupService backupService; private readonly IStartupManager startupManager; private readonly IAdminPasswordService adminPasswords;
    private readonly IUserDialogService dialogs; private readonly IGestaAuthenticationService authentication; private readonly IUserNotificationService notifications;
    private readonly IClock clock; private Guid? deleteConfirmationId; private DateTimeOffset deleteConfirmationUntilUtc;
    private readonly BrazilNationalHolidayCalendar holidayCalendar;
    private readonly CustomHolidayCalendar customHolidayCalendar;
    /// <summary>
    /// With an initial and maximum count of one, at most one caller can hold this semaphore at a
    /// time.
    /// </summary>
    private readonly SemaphoreSlim holidayNotificationLock;
    /// <summary>
    /// The constructor only stores dependencies and seeds defaults. It calls no service, so stored
    /// data and login state are loaded later by InitializeAsync.
    /// </summary>
    public MainViewModel(IRadioRepository repository, IAudioLibrary audioLibrary, IAudioPlayer audioPlayer, IAudioVolumeProcessor audioVolumeProcessor, IMediaSessionController mediaSessions, IBackupService backupService, IStartupManager startupManager, IAdminPasswordService adminPasswords, IUserDialogService dialogs, IGestaAuthenticationService authentication, IUserNotificationService notifications, IClock clock)
    {
        this.repository = repository; this.audioLibrary = audioLibrary; this.audioPlayer = audioPlayer;
        this.audioVolumeProcessor = audioVolumeProcessor;
        this.mediaSessions = mediaSessions;
        this.backupService = backupService; this.startupManager = startupManager; this.adminPasswords = adminPasswords;
        this.dialogs = dialogs; this.authentication = authentication; this.notifications = notifications; this.clock = clock;
        // Monday through Friday start selected and the weekend does not, so a new schedule
        // defaults to weekdays.
        Days = [new(DayOfWeek.Monday, "Segunda") { IsSelected=true }, new(DayOfWeek.Tuesday, "Terça") { IsSelected=true }, new(DayOfWeek.Wednesday, "Quarta") { IsSelected=true }, new(DayOfWeek.Thursday, "Quinta") { IsSelected=true }, new(DayOfWeek.Friday, "Sexta") { IsSelected=true }, new(DayOfWeek.Saturday, "Sábado"), new(DayOfWeek.Sunday, "Domingo")];
        // The first argument is an interval in minutes, matching each label. Zero means the audio
        // plays only at the start time, and 120 means it repeats every two hours inside the
        // window.
        RecurrenceOptions = [new(0, "Somente no horário inicial"), new(30, "A cada 30 minutos"), new(60, "A cada 1 hora"), new(120, "A cada 2 horas"), new(180, "A cada 3 horas"), new(240, "A cada 4 horas")];
        // Start and end times are kept as text in HH:mm form. The default window is 09:00 to
        // 18:00.
        Status = "Inicializando armazenamento local…"; ScheduleTime = "09:00"; ScheduleEndTime = "18:00"; DeleteScheduleButtonText = "Excluir configuração";
        AnnouncementsEnabled = true; FollowDefaultAudioDevice = true; MediaDetectionStatus = "Use a detecção automática ou escolha um player específico.";
        AudioVolumePercent = 100d; AudioVolumeStatus = "Adicione vários arquivos WAV/MP3 para tratá-los de uma vez.";
        DownloadsDirectory = DownloadsFolder.GetPath(); MissedEventGraceMinutes = 5;
        AdminPasswordStatus = "Senha administrativa não configurada";
        AuthenticationModeText = "● Aguardando login"; LoginEmail = string.Empty; LoginPassword = string.Empty;
        LoginStatus = "Entre com o mesmo acesso de gestor do GESTAOFIT360.";
        AuthenticatedManagerName = string.Empty; AuthenticatedAcademyName = string.Empty;
        HolidayPresetName = string.Empty;
        HolidayStartTime = "09:00"; HolidayEndTime = "18:00"; SuppressWeeklyScheduleOnHoliday = true;
        HolidayStatus = "Escolha um feriado e adicione o primeiro áudio daquele dia.";
        SelectedHolidayTitle = "Escolha um feriado"; SelectedHolidayCountText = "Nenhum áudio configurado";
        SelectedHolidaySourceText = "Os feriados nacionais já estão incluídos automaticamente.";
        // The default date comes from DateTimeOffset.Now, not from the injected clock.
        NewCustomHolidayName = string.Empty; NewCustomHolidayDate = DateTimeOffset.Now; NewCustomHolidayRecursAnnually = true;
        // Both calendars and the semaphore are created here rather than injected.
        holidayCalendar = new(); customHolidayCalendar = new(); holidayNotificationLock = new(1, 1);
    }

    /// <summary>
    /// These collections are get-only, so bindings always point to the same instances. Change their
    /// contents instead of replacing them.
    /// </summary>
    public ObservableCollection<AudioAsset> AudioAssets { get; } = []; public ObservableCollection<ScheduleRow> Schedules { get; } = [];
    public ObservableCollection<HistoryRow> History { get; } = [];
    public ObservableCollection<AudioOutputDevice> AudioDevices { get; } = []; public ObservableCollection<MediaSessionInfo> MediaSessions { get; } = [];
    public ObservableCollection<BatchAudioItem> AudioVolumeFiles { get; } = [];
    public ObservableCollection<NationalHolidayRow> NationalHolidays { get; } = [];
    public ObservableCollection<CustomHolidayDefinition> CustomHolidays { get; } = [];
    public ObservableCollection<HolidayTemplateRow> HolidayTemplates { get; } = [];
    public ObservableCollection<HolidayAssignmentRow> HolidayAssignments { get; } = [];
    public ObservableCollection<HolidayAssignmentRow> SelectedHolidayDayItems { get; } = [];
    public ObservableCollection<HolidayPresetRow> HolidayProgramPresets { get; } = [];
    /// <summary>
    /// Both lists are assigned once in the constructor and are read-only after that.
    /// </summary>
    public IReadOnlyList<DayOption> Days { get; } public IReadOnlyList<RecurrenceOption> RecurrenceOptions { get; }
    /// <summary>
    /// The toolkit's source generator turns each field below into a public PascalCase property with
    /// change notification. This is why the class is partial and the fields are not readonly.
    /// </summary>
    [ObservableProperty] private string status;
    [ObservableProperty] private AudioAsset? selectedAudio;
    [ObservableProperty] private ScheduleRow? selectedSchedule;
    [ObservableProperty] private string scheduleTime;
    [ObservableProperty] private string scheduleEndTime;
    [ObservableProperty] private RecurrenceOption selectedRecurrence;
    [ObservableProperty] private int schedulePriority;
    [ObservableProperty] private bool keepSpotifyPausedAfterPlayback;
    [ObservableProperty] private string deleteScheduleButtonText;
    [ObservableProperty] private bool announcementsEnabled;
    [ObservableProperty] private bool startWithWindows;
    [ObservableProperty] private bool followDefaultAudioDevice;
    [ObservableProperty] private AudioOutputDevice? selectedAudioDevice;
    [ObservableProperty] private MediaSessionInfo? selectedMediaSession;
    [ObservableProperty] private string mediaDetectionStatus;
    [ObservableProperty] private BatchAudioItem? selectedAudioVolumeFile;
    [ObservableProperty] private double audioVolumePercent;
    [ObservableProperty] private bool isAudioVolumeBusy;
    [ObservableProperty] private string audioVolumeStatus;
    [ObservableProperty] private int missedEventGraceMinutes;
    [ObservableProperty] private string adminPasswordStatus;
    [ObservableProperty] private bool isAuthenticated;
    [ObservableProperty] private bool isOperatingOffline;
    [ObservableProperty] private string authenticationModeText;
    [ObservableProperty] private bool isAuthenticationBusy;
    [ObservableProperty] private string loginEmail;
    [ObservableProperty] private string loginPassword;
    [ObservableProperty] private string loginStatus;
    [ObservableProperty] private string authenticatedManagerName;
    [ObservableProperty] private string authenticatedAcademyName;
    [ObservableProperty] private NationalHolidayRow? selectedNationalHoliday;
    [ObservableProperty] private HolidayAssignmentRow? selectedHolidayDayItem;
    [ObservableProperty] private HolidayPresetRow? selectedHolidayProgramPreset;
    [ObservableProperty] private AudioAsset? selectedHolidayAudio;
    [ObservableProperty] private string holidayPresetName;
    [ObservableProperty] private string holidayStartTime;
    [ObservableProperty] private string holidayEndTime;
    [ObservableProperty] private RecurrenceOption selectedHolidayRecurrence;
    [ObservableProperty] private int holidayPriority;
    [ObservableProperty] private bool keepPlayerPausedAfterHolidayPlayback;
    [ObservableProperty] private bool suppressWeeklyScheduleOnHoliday;
    [ObservableProperty] private string holidayStatus;
    [ObservableProperty] private string selectedHolidayTitle;
    [ObservableProperty] private string selectedHolidayCountText;
    [ObservableProperty] private bool selectedHolidayHasItems;
    [ObservableProperty] private string selectedHolidaySourceText;
    [ObservableProperty] private bool selectedHolidayIsCustom;
    [ObservableProperty] private string newCustomHolidayName;
    [ObservableProperty] private DateTimeOffset? newCustomHolidayDate;
    [ObservableProperty] private bool newCustomHolidayRecursAnnually;

    /// <summary>
    /// Owner must be set before AddAudioVolumeFilesAsync can open the picker. AuthenticationChanged
    /// carries the new IsAuthenticated value.
    /// </summary>
    public Window? Owner { get; set; } public string DownloadsDirectory { get; } public event Action<bool>? AuthenticationChanged;

    public async Task InitializeAsync()
    {
        // Storage is initialized before any other repository call. Running entries are marked
        // interrupted before RefreshAsync loads data.
        await repository.InitializeAsync(); await repository.MarkRunningEntriesInterruptedAsync(); await RefreshAsync();
        // If the session was not already authenticated, an exception from validation propagates
        // out of InitializeAsync.
        await RevalidateAuthenticationAsync();
        if (IsAuthenticated) await CheckMonthlyHolidayNotificationAsync();
        // The four outcomes are: authenticated offline, authenticated on Windows, authenticated
        // elsewhere (development message), or blocked. This line overwrites the Status that
        // ApplyAuthentication set.
        Status = IsAuthenticated ? IsOperatingOffline ? "Modo offline ativo. A sessão local foi preservada e as programações continuam funcionando." : OperatingSystem.IsWindows() ? "Pronto. Acesso validado e agendador ativo para esta academia." : "Modo de desenvolvimento: autenticação ativa; áudio/GSMTC disponíveis no build Windows." : "Agendador bloqueado até a validação do gestor no GESTAOFIT360.";
    }

    /// <summary>
    /// The generator exposes this method as LoginCommand, dropping the Async suffix.
    /// </summary>
    [RelayCommand]
    private async Task LoginAsync()
    {
        // IsAuthenticationBusy is shared with LogoutAsync. A second click, or logging out during a
        // login, returns at once instead of overlapping.
        if (IsAuthenticationBusy) return; IsAuthenticationBusy = true; LoginStatus = "Validando acesso no GESTAOFIT360…";
        // The password is cleared only after the service returns. If LoginAsync throws, the
        // password stays, the exception propagates, and the finally block still clears the busy
        // flag.
        try { var result = await authentication.LoginAsync(LoginEmail, LoginPassword); LoginPassword = string.Empty; ApplyAuthentication(result); if (IsAuthenticated) await CheckMonthlyHolidayNotificationAsync(); }
        finally { IsAuthenticationBusy = false; }
    }

    [RelayCommand]
    private async Task LogoutAsync()
    {
        if (IsAuthenticationBusy) return; IsAuthenticationBusy = true;
        // Logout builds its own Invalid result with a null session. Passing it through
        // ApplyAuthentication blocks the scheduler and clears the displayed manager and academy
        // names.
        try { await authentication.LogoutAsync(); ApplyAuthentication(new(AuthenticationCheckState.Invalid, "Sessão encerrada. Entre novamente com o gestor da academia.", null)); }
        finally { IsAuthenticationBusy = false; }
    }

    public async Task RevalidateAuthenticationAsync()
    {
        try
        {
            var result = await authentication.ValidateAsync(); ApplyAuthentication(result);
            if (IsAuthenticated) await CheckMonthlyHolidayNotificationAsync();
        }
        catch (Exception ex)
        {
            // The offline fallback is used only for an already authenticated session. Otherwise
            // `throw;` rethrows the original exception with its stack.
            if (!IsAuthenticated) throw;
            // These properties are set directly rather than through ApplyAuthentication, so
            // AuthenticationChanged is not raised on this path.
            IsOperatingOffline = true; AuthenticationModeText = "● Agendador ativo · offline";
            LoginStatus = "Modo offline: não foi possível consultar o servidor (" + ex.GetBaseException().Message + ").";
            Status = "A sessão local permanece ativa e as programações continuam funcionando.";
        }
    }

    private void ApplyAuthentication(AuthenticationCheck result)
    {
        // Off the UI thread, the call is re-posted and returns immediately. A caller that reads
        // IsAuthenticated right afterwards still sees the value from before the update.
        if (!Dispatcher.UIThread.CheckAccess()) { Dispatcher.UIThread.Post(() => ApplyAuthentication(result)); return; }
        var wasAuthenticated = IsAuthenticated;
        var wasOffline = IsOperatingOffline;
        // The `is` pattern binds tighter than `&&`. For example, Offline with a session gives
        // true, while Valid with a null session gives false.
        IsAuthenticated = result.State is AuthenticationCheckState.Valid or AuthenticationCheckState.Offline && result.Session is not null;
        // Offline counts only when authenticated, so an Offline result without a session clears
        // this flag as well.
        IsOperatingOffline = result.State == AuthenticationCheckState.Offline && IsAuthenticated;
        AuthenticationModeText = IsAuthenticated ? IsOperatingOffline ? "● Agendador ativo · offline" : "● Agendador ativo · online" : "● Acesso bloqueado";
        LoginStatus = result.Message;
        // When a session is present, its details overwrite the names and the login email. A null
        // session clears the names only when not authenticated, and LoginEmail is always kept.
        if (result.Session is not null) { AuthenticatedManagerName = result.Session.ManagerName; AuthenticatedAcademyName = result.Session.AcademyName; LoginEmail = result.Session.ManagerEmail; }
        else if (!IsAuthenticated) { AuthenticatedManagerName = string.Empty; AuthenticatedAcademyName = string.Empty; }
        Status = IsAuthenticated ? IsOperatingOffline ? "Modo offline para " + AuthenticatedAcademyName + ". Sessão preservada e agendador ativo." : "Acesso validado para " + AuthenticatedAcademyName + ". Agendador ativo." : "Agendador bloqueado: " + result.Message;
        // The event fires only on a change to either flag. For example, moving from online to
        // offline raises it with true, while a repeated Valid result raises nothing.
        if (wasAuthenticated != IsAuthenticated || wasOffline != IsOperatingOffline) AuthenticationChanged?.Invoke(IsAuthenticated);
    }

    [RelayCommand]
    private async Task AddAudioVolumeFilesAsync()
    {
        // The picker needs the owner window's StorageProvider. While a batch is busy, no files can
        // be added.
        if (Owner is null || IsAudioVolumeBusy) return;
        var files = await Owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Selecionar áudios para aumentar ou diminuir o volume",
            AllowMultiple = true,
            FileTypeFilter = [new FilePickerFileType("Áudio WAV ou MP3") { Patterns = ["*.wav", "*.mp3"] }]
        });
        // Paths are compared without regard to case. HashSet.Add returns false for a path already
        // listed or picked twice in the same selection, so each file is added once.
        var selected = AudioVolumeFiles.Select(x => x.SourcePath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var file in files)
            if (selected.Add(file.Path.LocalPath)) AudioVolumeFiles.Add(new(file.Path.LocalPath));
        // An empty result is treated as a cancelled picker. Otherwise the count is the whole list:
        // with 3 files listed and 2 picked, one of them a duplicate, it reports 4.
        AudioVolumeStatus = files.Count == 0 ? "Seleção cancelada." : $"{AudioVolumeFiles.Count} arquivo(s) preparado(s). Eles ainda não foram importados na biblioteca.";
    }
}
