/*
 * Composes the desktop app by hand: it builds the services and the main view model, keeps the
 * process alive in the tray, and ties the scheduler's lifetime to authentication. On the first
 * successful Opened, the view model is initialized, the scheduler starts if already authenticated,
 * and a one-minute revalidation loop begins; after that, AuthenticationChanged starts or stops the
 * scheduler. Closing the window only hides it. The process ends only through the tray exit item,
 * which requires the admin password and sets _isExiting before calling Shutdown. The cancellation
 * sources and flags below are the state these handlers share.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Threading;
using TaltaVio.Core;
using TaltaVio.Desktop.Services;
using TaltaVio.Desktop.ViewModels;
using TaltaVio.Desktop.Views;
using TaltaVio.Infrastructure;

namespace TaltaVio.Desktop;

public class App : Application
{
    /// <summary>
    /// Non-null and not cancelled while the scheduler loop runs; StartScheduler treats that as
    /// "already running" and StopScheduler clears it.
    /// </summary>
    private CancellationTokenSource? _schedulerCancellation;
    /// <summary>
    /// Also marks that first-open setup finished. It is assigned only after InitializeAsync
    /// succeeds, so a failed initialization leaves it null and the next Opened retries.
    /// </summary>
    private CancellationTokenSource? _authenticationMonitorCancellation;
    private Task? _schedulerTask;
    private TrayIcon? _trayIcon;
    /// <summary>
    /// Set only just before Shutdown from the tray exit item; while false, the Closing handler
    /// cancels every close.
    /// </summary>
    private bool _isExiting;
    /// <summary>
    /// Blocks a second exit flow from starting while the first is still awaiting password dialogs.
    /// </summary>
    private bool _isExitAuthorizationInProgress;
    /// <summary>
    /// Once the user asks to see the window (tray click, open item, second launch), a --tray start
    /// no longer hides it on first open, even if the request came before Opened.
    /// </summary>
    private bool _windowOpenRequestedByUser;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Without explicit shutdown, hiding or closing the main window could end the process,
            // and the tray-only mode would not work.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // The repository, clock and library built here are shared by the announcement
            // coordinator, the dispatcher and the view model. Nothing starts running at this
            // point.
            var paths = AppPaths.ForCurrentUser();
            var clock = new SystemClock();
            var repository = new SqliteRadioRepository(paths);
            var adminPasswords = new SqliteAdminPasswordService(paths);
            var library = new ManagedAudioLibrary(paths, repository, clock);
            var player = PlatformServices.CreateAudioPlayer();
            var volumeProcessor = PlatformServices.CreateAudioVolumeProcessor();
            var mediaSessionController = PlatformServices.CreateMediaSessionController();
            var startupManager = PlatformServices.CreateStartupManager();
            var userNotifications = PlatformServices.CreateUserNotificationService();
            var dialogs = new UserDialogService();
            var authentication = new GestaAuthenticationService(paths);
            var announcements = new AnnouncementCoordinator(repository, library, player, mediaSessionController, clock);
            var dispatcher = new ScheduledDispatcher(repository, new ScheduleEvaluator(), new HolidayScheduleEvaluator(), announcements, clock);

            var viewModel = new MainViewModel(
                repository,
                library,
                player,
                volumeProcessor,
                mediaSessionController,
                new ZipBackupService(paths),
                startupManager,
                adminPasswords,
                dialogs,
                authentication,
                userNotifications,
                clock);
            var window = new MainWindow { DataContext = viewModel };
            // The view model gets a reference to its window here, after the window exists, because
            // the window is created from the view model.
            viewModel.Owner = window;
            desktop.MainWindow = window;

            // Posted to the UI thread so the tooltip and window changes do not run on the raising
            // thread. The tooltip shows one of three states: authenticated offline, authenticated
            // online, or locked. Losing authentication stops the scheduler and brings the window
            // back so the locked state is visible.
            viewModel.AuthenticationChanged += authenticated =>
                Dispatcher.UIThread.Post(() =>
                {
                    if (_trayIcon is not null)
                        _trayIcon.ToolTipText = authenticated
                            ? viewModel.IsOperatingOffline
                                ? "TALTAVIO — modo offline; agendador ativo"
                                : "TALTAVIO — acesso validado e agendador ativo"
                            : "TALTAVIO — bloqueado; login necessário";

                    if (authenticated)
                    {
                        StartScheduler(dispatcher);
                    }
                    else
                    {
                        StopScheduler();
                        RestoreWindow(window);
                    }
                });

            // Set only on Windows, where Program acquires it; a second launch signals this
            // instance, which restores the window as a user request.
            if (Program.SingleInstance is not null)
            {
                Program.SingleInstance.ActivationRequested += () => Dispatcher.UIThread.Post(() => RestoreWindow(window, userInitiated: true));
                Program.SingleInstance.StartListening();
            }

            // Cancelling the close and hiding the window turns the close button into "send to
            // tray" until an authorized exit sets _isExiting.
            window.Closing += (_, args) =>
            {
                if (_isExiting)
                    return;

                args.Cancel = true;
                window.Hide();
            };

            window.Opened += async (_, _) =>
            {
                // Opened is raised again each time the hidden window is shown; once the monitor
                // runs, setup is not repeated.
                if (_authenticationMonitorCancellation is not null)
                    return;

                // The order matters: the scheduler and monitor start only after InitializeAsync
                // completes, and visibility is decided last. Any failure is logged and shown in a
                // dialog instead of crashing the app.
                try
                {
                    await viewModel.InitializeAsync();
                    if (viewModel.IsAuthenticated)
                    {
                        StartScheduler(dispatcher);
                    }

                    _authenticationMonitorCancellation = new CancellationTokenSource();
                    _ = MonitorAuthenticationAsync(viewModel, _authenticationMonitorCancellation.Token);

                    // For example, an autostart with --tray and a valid login stays in the tray,
                    // while the same start with no valid login shows the window so the user can
                    // sign in.
                    if ((desktop.Args?.Contains("--tray") == true) && viewModel.IsAuthenticated && !_windowOpenRequestedByUser)
                    {
                        window.Hide();
                    }
                    else
                    {
                        RestoreWindow(window);
                    }
                }
                catch (Exception exception)
                {
                    var diagnostic = StartupFailureReporter.WriteLog(exception);
                    await dialogs.ShowMessageAsync(
                        window,
                        "Falha ao abrir os dados",
                        $"O banco e os áudios foram preservados. Motivo: {exception.GetBaseException().Message}\n\nDiagnóstico: {diagnostic}");
                }
            };

            // Stops both loops and disposes the authentication service and tray icon; the
            // scheduler task is not awaited.
            desktop.Exit += (_, _) =>
            {
                _schedulerCancellation?.Cancel();
                _authenticationMonitorCancellation?.Cancel();
                authentication.Dispose();
                _trayIcon?.Dispose();
            };

            _trayIcon = CreateTrayIcon(window, desktop, adminPasswords, dialogs);
        }

        base.OnFrameworkInitializationCompleted();
    }

    private void StartScheduler(ScheduledDispatcher dispatcher)
    {
        // Repeated authenticated events find a live, uncancelled source and return, so only one
        // dispatcher loop runs at a time.
        if (_schedulerCancellation is { IsCancellationRequested: false })
        {
            return;
        }

        _schedulerCancellation = new CancellationTokenSource();
        _schedulerTask = RunSchedulerSafelyAsync(dispatcher, _schedulerCancellation.Token);
    }

    private void StopScheduler()
    {
        // Cancels and drops the references; a later StartScheduler creates a fresh source, and the
        // cancelled loop ends on its own.
        _schedulerCancellation?.Cancel();
        _schedulerCancellation = null;
        _schedulerTask = null;
    }

    /// <summary>
    /// Swallows cancellation only when this token requested it; any other exception, including a
    /// cancellation from elsewhere, ends up in the returned task.
    /// </summary>
    private static async Task RunSchedulerSafelyAsync(ScheduledDispatcher dispatcher, CancellationToken cancellationToken)
    {
        try
        {
            await dispatcher.RunAsync(cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // O aplicativo está encerrando.
        }
    }

    /// <summary>
    /// The first check happens one minute after start, not immediately. Cancelling the token ends
    /// the loop quietly, while an exception other than cancellation from revalidation ends the
    /// loop.
    /// </summary>
    private static async Task MonitorAuthenticationAsync(
        MainViewModel viewModel,
        CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
        try
        {
            while (await timer.WaitForNextTickAsync(cancellationToken))
            {
                await viewModel.RevalidateAuthenticationAsync();
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Aplicativo encerrando.
        }
    }

    private TrayIcon CreateTrayIcon(
        Window window,
        IClassicDesktopStyleApplicationLifetime desktop,
        IAdminPasswordService adminPasswords,
        IUserDialogService dialogs)
    {
        var openItem = new NativeMenuItem("Abrir TALTAVIO");
        openItem.Click += (_, _) => RestoreWindow(window, userInitiated: true);

        var exitItem = new NativeMenuItem("Sair");
        // A hidden window is shown first so the password dialogs have a visible owner. On refusal
        // or error, the window is hidden again only if it was hidden before, and _isExiting is set
        // only after authorization succeeds.
        exitItem.Click += async (_, _) =>
        {
            if (_isExitAuthorizationInProgress)
                return;

            _isExitAuthorizationInProgress = true;
            var wasVisible = window.IsVisible;
            if (!wasVisible)
                RestoreWindow(window);

            try
            {
                if (!await AuthorizeExitAsync(window, adminPasswords, dialogs))
                {
                    if (!wasVisible)
                        window.Hide();
                    return;
                }

                _isExiting = true;
                desktop.Shutdown();
            }
            catch (Exception exception)
            {
                await dialogs.ShowMessageAsync(
                    window,
                    "Não foi possível encerrar",
                    $"A validação da senha administrativa falhou: {exception.Message}");
                if (!wasVisible)
                    window.Hide();
            }
            finally
            {
                _isExitAuthorizationInProgress = false;
            }
        };

        var menu = new NativeMenu();
        menu.Add(openItem);
        menu.Add(new NativeMenuItemSeparator());
        menu.Add(exitItem);

        var tray = new TrayIcon
        {
            ToolTipText = "TALTAVIO — aguardando validação do gestor",
            Menu = menu,
            Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://TALTAVIO/Assets/avalonia-logo.ico"))),
        };
        // A tray click behaves like the open item and counts as a user request.
        tray.Clicked += (_, _) => RestoreWindow(window, userInitiated: true);
        return tray;
    }

    /// <summary>
    /// Show, then un-minimize, then activate, so a hidden or minimized window ends up in front.
    /// </summary>
    private void RestoreWindow(Window window, bool userInitiated = false)
    {
        if (userInitiated)
            _windowOpenRequestedByUser = true;

        if (!window.IsVisible)
            window.Show();

        if (window.WindowState == WindowState.Minimized)
            window.WindowState = WindowState.Normal;

        window.Activate();
    }

    /// <summary>
    /// The first exit with no stored password creates one: the user is prompted twice, the two
    /// values are compared, the password is saved, and the app exits. Later exits verify the
    /// password instead. A cancelled prompt (null) returns false. An ArgumentException from saving
    /// is shown and refuses the exit, and other exceptions reach the tray handler's catch.
    /// </summary>
    private static async Task<bool> AuthorizeExitAsync(
        Window window,
        IAdminPasswordService adminPasswords,
        IUserDialogService dialogs)
    {
        if (!await adminPasswords.HasPasswordAsync())
        {
            var newPassword = await dialogs.PromptPasswordAsync(
                window,
                "Criar senha administrativa",
                "Antes de encerrar, crie uma senha administrativa com pelo menos 8 caracteres.",
                "Continuar");
            if (newPassword is null)
                return false;

            var confirmation = await dialogs.PromptPasswordAsync(
                window,
                "Confirmar senha administrativa",
                "Digite a mesma senha novamente. Ela será exigida nos próximos encerramentos.",
                "Criar e encerrar");
            if (confirmation is null)
                return false;

            // Ordinal comparison, so any difference in case or characters counts as a mismatch.
            if (!string.Equals(newPassword, confirmation, StringComparison.Ordinal))
            {
                await dialogs.ShowMessageAsync(
                    window,
                    "Senhas diferentes",
                    "As senhas informadas não são iguais. O TALTAVIO continuará em execução.");
                return false;
            }

            try
            {
                await adminPasswords.SetPasswordAsync(newPassword);
                return true;
            }
            catch (ArgumentException exception)
            {
                await dialogs.ShowMessageAsync(window, "Senha inválida", exception.Message);
                return false;
            }
        }

        var password = await dialogs.PromptPasswordAsync(
            window,
            "Encerrar TALTAVIO",
            "Informe a senha administrativa para encerrar o aplicativo.",
            "Encerrar");
        if (password is null)
            return false;

        if (await adminPasswords.VerifyAsync(password))
            return true;

        await dialogs.ShowMessageAsync(
            window,
            "Senha incorreta",
            "A senha administrativa está incorreta. O TALTAVIO continuará em execução.");
        return false;
    }
}
