/*
 * Runs the desktop sync app from start to shutdown. At startup it creates the data folders, builds
 * a container of singletons, wires the host's sign-out, update-ready and error events, creates the
 * tray icon, and watches a shared wait handle so an outside signal brings the main window forward.
 * What the user sees first depends on whether the account is signed in and whether the app started
 * in the background. Onboarding and the main window exclude each other: ShowMainWindow redirects
 * to onboarding while it is open or signed out, and onboarding hides every main window. The
 * _exiting, _askingExit and _updatePromptOpen flags stop exit and update prompts from running
 * twice, and each shutdown step runs through Cleanup so one failure does not skip the rest.
 */
using System.IO;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using PoolSync.Client.Account;
using PoolSync.Core.Net;
using PoolSync.Desktop.JwLibrary;
using PoolSync.Desktop.Storage;
using PoolSync.Windows.Services;
using PoolSync.Windows.Tray;
using PoolSync.Windows.ViewModels;
using PoolSync.Windows.Views;

namespace PoolSync.Windows;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Keeps only the part of the informational version before the first '+', so "1.4.2+abc123"
    /// becomes "1.4.2". The fallback "0.0.0" applies only when the attribute is missing, because
    /// the null-conditional chain then yields null.
    /// </summary>
    public static string Version { get; } = typeof(App).Assembly
    .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
    .InformationalVersion
    .Split('+')[0]
    ?? "0.0.0";

    /// <summary>The sync server: <see cref="ClientAccount.DefaultServer"/>, unless the setting POOLSYNC_SERVER (an
    /// environment variable) points at another one, such as the stand-in on this machine.</summary>
    private static Uri Server { get; } = Environment.GetEnvironmentVariable("POOLSYNC_SERVER") is { Length: > 0 } url
        ? new Uri(url)
        : ClientAccount.DefaultServer;

    /// <summary>
    /// Signalled from outside the process to ask for the main window. OnStartup registers a
    /// thread-pool wait on it, and ExitApp unregisters that wait.
    /// </summary>
    private readonly EventWaitHandle _showEvent;
    /// <summary>
    /// True when started without a window. It also turns an update-ready event into a tray
    /// notification while no main window is visible.
    /// </summary>
    private readonly bool _background;

    /// <summary>
    /// ExitApp waits this long for sync to stop, then shuts down anyway.
    /// </summary>
    private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Passed to StopForSessionEnd, which runs synchronously while Windows is logging off.
    /// </summary>
    private static readonly TimeSpan SessionEndTimeout = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Pause after showing the updating window so it can paint before the restart goes on.
    /// </summary>
    private static readonly TimeSpan UpdatingWindowRenderDelay = TimeSpan.FromMilliseconds(300);

    /// <summary>
    /// These are assigned in OnStartup. ShowMainWindow and ShowOnboarding still check _services and
    /// _host for null before using them.
    /// </summary>
    private ServiceProvider _services = null!;
    private AppHost _host = null!;
    private ErrorReporter _errors = null!;
    private NotificationService _notifications = null!;
    private TrayIconController _tray = null!;
    /// <summary>
    /// Non-null only while the onboarding window is open; its Closed handler clears it.
    /// </summary>
    private OnboardingWindow? _onboarding;
    private RegisteredWaitHandle? _showWait;
    private ILogger _log = NullLogger.Instance;
    /// <summary>
    /// Once set, it is never cleared. After that, show, onboarding, update-prompt and restart calls
    /// become no-ops.
    /// </summary>
    private bool _exiting;
    private bool _askingExit;
    private bool _updatePromptOpen;
    private UpdatingWindow? _updatingWindow;

    public App(EventWaitHandle showEvent, bool background)
    {
        _showEvent = showEvent;
        _background = background;
    }

    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        base.OnStartup(e);

        // The folders must exist before BuildServices, because the settings, credential and log
        // stores are built from these paths.
        var paths = PoolSync.Desktop.DesktopPaths.Default();
        paths.EnsureCreated();

        _services = BuildServices(paths);

        // The logger and error reporter are resolved before the exception handlers are registered,
        // because the handlers use both.
        _log = _services.GetRequiredService<ILoggerFactory>().CreateLogger("App");
        _errors = _services.GetRequiredService<ErrorReporter>();
        RegisterExceptionHandlers();
        _log.LogInformation("PoolSync Library {Version} iniciado.", Version);

        Wpf.Ui.Appearance.ApplicationThemeManager.ApplySystemTheme();

        _host = _services.GetRequiredService<AppHost>();
        _host.UnexpectedError += ex => _errors.Show(ex);
        _host.SignedOut += OnSignedOut;
        _host.UpdateReady += OnUpdateReady;

        _notifications = _services.GetRequiredService<NotificationService>();

        _tray = CreateTray();

        // With an infinite timeout and executeOnlyOnce false, the callback runs on a pool thread
        // every time the event is signalled. BeginInvoke moves the window work onto the UI thread.
        _showWait = ThreadPool.RegisterWaitForSingleObject(_showEvent, (_, _) =>
        {
            Dispatcher.BeginInvoke(() => ShowMainWindow(AppPage.Home));
        }, null, Timeout.Infinite, executeOnlyOnce: false);

        // Update checks start whether or not an account is signed in.
        _host.StartUpdateChecks();

        // With no account, sync is not started. In background mode only the tray icon exists until
        // the user opens something from it.
        if (!_host.Account.IsSignedIn)
        {
            if (!_background)
            {
                ShowOnboarding();
            }
            return;
        }

        // Not awaited; sync runs on while startup finishes.
        _host.StartSyncAsync();

        if (!_background)
        {
            ShowMainWindow(AppPage.Home);
        }
    }

    private TrayIconController CreateTray()
    {
        // Rebuilt by RestartForUpdateAsync when a restart callback disposed the tray but the app
        // kept running.
        return new TrayIconController(_host, ShowMainWindow, () => ShowOnboarding(), ExitApp, _notifications, () => RestartForUpdateAsync());
    }

    private ServiceProvider BuildServices(PoolSync.Desktop.DesktopPaths paths)
    {
        var services = new ServiceCollection();

        // Logs go only to the file provider in the logs folder, from Information level up.
        services.AddLogging(b => b
            .ClearProviders()
            .SetMinimumLevel(LogLevel.Information)
            .AddProvider(new FileLoggerProvider(paths.LogsDir, TimeProvider.System, minimum: LogLevel.Information)));

        services.AddSingleton(paths);
        services.AddSingleton<PoolSync.Desktop.Updates.IUpdateService>(_ =>
        new PoolSync.Desktop.Updates.VelopackUpdateService("https://downloads.example/download/windows"));
        services.AddSingleton(_ => new SettingsStore(paths.SettingsFile));

        // The account gets its credential and state files, this PC's identity, its own
        // HttpClientHandler, the chosen server and the trimmed version.
        services.AddSingleton(_ => new ClientAccount(
            new CredentialStore(paths.CredentialsFile),
            new AccountFiles(paths.StateFile, [paths.AppliedFile]),
            PoolSync.Desktop.Account.PcAccount.ThisPc(),
            new HttpClientHandler(),
            Server,
            Version));

        // The host gets a callback that posts actions to this app's dispatcher, so work it hands
        // back runs on the UI thread.
        services.AddSingleton(sp => new AppHost(
            paths,
            sp.GetRequiredService<ClientAccount>(),
            sp.GetRequiredService<SettingsStore>(),
            sp.GetRequiredService<ILoggerFactory>().CreateLogger("Sync"),
            action => Dispatcher.BeginInvoke(action),
            updates: sp.GetRequiredService<PoolSync.Desktop.Updates.IUpdateService>()));

        // The status callback resolves AppHost only when a report is made, not when the reporter
        // is built.
        services.AddSingleton(sp => new ErrorReporter(
            Version,
            () => sp.GetRequiredService<AppHost>().Current.Status.Kind,
            sp.GetRequiredService<ILoggerFactory>().CreateLogger("Erros")));
        services.AddSingleton<NotificationService>();

        // Seeded with the host's current snapshot and refreshed on every CoordinatorChanged for
        // the lifetime of the container.
        services.AddSingleton(sp =>
        {
            var host = sp.GetRequiredService<AppHost>();
            var vm = new MainViewModel(Version);
            vm.UpdateStatus(host.Current);
            host.CoordinatorChanged += () => vm.UpdateStatus(host.Current);
            return vm;
        });

        services.AddSingleton(sp =>
        {
            var host = sp.GetRequiredService<AppHost>();
            var account = host.Account;
            var log = sp.GetRequiredService<ILoggerFactory>().CreateLogger("Espaço");
            // Returns null instead of calling the server while no account is signed in.
            // ConfigureAwait(true) resumes on the UI context.
            var storage = new StorageBarViewModel(
                async ct => account.IsSignedIn
                ? await account.Client.GetStorageAsync(ct).ConfigureAwait(true)
                : null,
                ex => log.LogError(ex, "Falha inesperada ao consultar o espaço da conta."));
            host.CoordinatorChanged += () => storage.OnSnapshotAsync(host.Current);
            return storage;
        });

        services.AddSingleton(sp =>
        {
            var host = sp.GetRequiredService<AppHost>();
            // The confirm callback resolves MainWindow only when a confirmation is requested, not
            // when this view model is built.
            return new HomeViewModel(
                host,
                (title, text, confirm) => sp.GetRequiredService<MainWindow>().ConfirmAsync(title, text, confirm),
                ShowMainWindow,
                sp.GetRequiredService<StorageBarViewModel>());
        });
        services.AddSingleton<HomePage>();

        services.AddSingleton(sp =>
        {
            var host = sp.GetRequiredService<AppHost>();
            var log = sp.GetRequiredService<ILoggerFactory>().CreateLogger("Conflitos");
            // Each delegate reads host.Coordinator or the credentials at call time, so the page
            // sees a coordinator that has since been replaced.
            return new ConflictsViewModel(
                () => host.Coordinator,
                () => host.Account.Credentials?.DeviceId.ToString(),
                ct => host.Account.Client.GetDevicesAsync(ct),
                host.ExecuteAsync,
                ex => log.LogError(ex, "Falha inesperada na página de conflitos."));
        });
        // The page subscribes through this function and keeps the returned Unsubscribe to detach
        // its handler from CoordinatorChanged.
        services.AddSingleton(sp => new ConflictsPage(sp.GetRequiredService<ConflictsViewModel>(), handler =>
        {
            var host = sp.GetRequiredService<AppHost>();
            host.CoordinatorChanged += handler;
            return new Unsubscribe(() => host.CoordinatorChanged -= handler);
        }));

        services.AddSingleton(sp =>
        {
            var account = sp.GetRequiredService<AppHost>().Account;
            var log = sp.GetRequiredService<ILoggerFactory>().CreateLogger("Aparelhos");
            // Approving a pairing needs this PC's account key and throws InvalidOperationException
            // when no credentials are stored.
            var pairing = new PairingServices(
                ct => account.Accounts.StartPairingAsync(Server, ct),
                (id, ct) => account.Accounts.WaitForClaimAsync(id, ct),
                (qr, ct) => account.Accounts.ApprovePairingAsync(qr,
                    account.Credentials?.AccountKey ?? throw new InvalidOperationException("Nenhuma conta neste PC."), ct),
                (id, ct) => account.Accounts.RejectPairingAsync(id, ct));
            return new DevicesViewModel(
                ct => account.Client.GetDevicesAsync(ct),
                (id, ct) => account.Client.RemoveDeviceAsync(id, ct),
                text => sp.GetRequiredService<MainWindow>().ConfirmAsync(
                    PoolSync.Windows.Resources.Strings.Devices_Remove_Title,
                    text,
                    PoolSync.Windows.Resources.Strings.Devices_Remove_Confirm),
                pairing,
                unexpected: ex => log.LogError(ex, "Falha inesperada na página de aparelhos."));
        });
        services.AddSingleton<DevicesPage>();

        services.AddSingleton(sp => CreateSettings(sp));
        services.AddSingleton<SettingsPage>();

        services.AddSingleton<MainWindow>();

        return services.BuildServiceProvider();
    }

    private SettingsViewModel CreateSettings(IServiceProvider sp)
    {
        var host = sp.GetRequiredService<AppHost>();
        var account = host.Account;
        var log = sp.GetRequiredService<ILoggerFactory>().CreateLogger("Configurações");

        // The AutoStart helper gets the per-user Run registry key, the value name and the exe path
        // that startup should launch.
        var vm = new SettingsViewModel(
            sp.GetRequiredService<SettingsStore>(),
            new AutoStart("Software\\Microsoft\\Windows\\CurrentVersion\\Run", "PoolSyncLibrary"),
            AppHost.StableExePath(),
            Version)
        {
            Storage = sp.GetRequiredService<PoolSync.Windows.ViewModels.StorageBarViewModel>(),
            Services = new SettingsServices
            {
                Confirm = (title, text, confirm) => sp.GetRequiredService<MainWindow>().ConfirmAsync(title, text, confirm),
                AskPasswords = prompt => sp.GetRequiredService<MainWindow>().AskPasswordsAsync(prompt),
                Username = () => account.Credentials?.Username,
                ChangePassword = (current, next, ct) =>
                {
                    // Credentials are read before Task.Run, so a missing account fails at once.
                    // The change itself runs on a pool thread and still receives the caller's
                    // token.
                    var credentials = account.Credentials ?? throw new InvalidOperationException("Nenhuma conta neste PC.");
                    return Task.Run(
                        () => account.Accounts.ChangePasswordAsync(credentials.Username, current, next, credentials.AccountKey, ct),
                        CancellationToken.None);
                },
                DeleteAccount = host.DeleteAccountAsync,
                SignOut = () => host.SignOutAsync(),
                ClearLocalData = host.ClearLocalDataAsync,
                RestoreFromAccount = async () =>
                {
                    // With no coordinator, no restore is attempted, and false tells the settings
                    // page it did not run.
                    if (host.Coordinator is null)
                    {
                        return false;
                    }

                    await host.ExecuteAsync((c, ct) => c.RestoreFromAccountAsync(ct), "restaurar a partir da conta")
                              .ConfigureAwait(true);
                    return true;
                },
                OpenBackups = host.OpenBackupsFolder,
                CheckUpdates = host.CheckUpdatesNowAsync,
                UpdateReadyVersion = () => host.UpdateReadyVersion,
                RestartForUpdate = RestartForUpdateAsync,
                CurrentUpdateProgress = () => host.UpdateState,
                Unexpected = ex => log.LogError(ex, "Falha inesperada nas configurações."),
            },
        };
        // Progress events feed the view model; Refresh loads its initial values from the store.
        host.UpdateProgressChanged += vm.OnUpdateProgress;
        vm.Refresh();
        return vm;
    }

    private void RegisterExceptionHandlers()
    {
        // UI-thread exceptions are marked handled so the app keeps running, then shown to the
        // user.
        DispatcherUnhandledException += (_, args) =>
        {
            _log.LogError(args.Exception, "Exceção não tratada na interface.");
            args.Handled = true;
            _errors?.Show(args.Exception);
        };

        // These are raised when a faulted task is collected, often off the UI thread. SetObserved
        // stops further escalation, and the report is posted to the dispatcher.
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            _log.LogError(args.Exception, "Tarefa com exceção não observada.");
            args.SetObserved();
            Dispatcher.BeginInvoke(() => _errors?.Show(args.Exception));
        };

        // Only logged: the process cannot be kept alive here. If ExceptionObject is not an
        // Exception, the entry is logged with a null exception.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            _log.LogCritical(args.ExceptionObject as Exception, "Exceção fatal.");
        };
    }

    public void ShowMainWindow(AppPage page)
    {
        if (_exiting || _services is null)
        {
            return;
        }

        // The comparison is true only when the host exists and is signed out; a null host falls
        // through to the main window.
        if (_onboarding is not null || _host?.Account.IsSignedIn == false)
        {
            ShowOnboarding();
            return;
        }

        // MainWindow is a singleton, so the same instance is shown again, restored from minimized,
        // activated and moved to the requested page.
        var window = _services.GetRequiredService<MainWindow>();
        window.Show();
        if (window.WindowState == System.Windows.WindowState.Minimized)
        {
            window.WindowState = System.Windows.WindowState.Normal;
        }
        window.Activate();
        window.Navigate(page);
    }

    /// <summary>
    /// As an async void event handler, it catches everything itself so no exception escapes to the
    /// dispatcher.
    /// </summary>
    private async void OnUpdateReady(string version)
    {
        if (_exiting || _updatePromptOpen)
        {
            return;
        }

        // In background mode with no visible main window, a modal prompt is skipped: the user gets
        // a notification and the update is deferred.
        if (_background && !Windows.OfType<MainWindow>().Any(w => w.IsVisible))
        {
            _notifications?.Show(StatusText.Format(PoolSync.Windows.Resources.Strings.Update_Ready_Title, version), PoolSync.Windows.Resources.Strings.Update_Ready_TrayText);
            _host?.DeferUpdate();
            return;
        }

        // Blocks a second dialog if UpdateReady fires again while this one is open; finally resets
        // it even after a failure.
        _updatePromptOpen = true;
        try
        {
            var box = new Wpf.Ui.Controls.MessageBox
            {
                Title = StatusText.Format(PoolSync.Windows.Resources.Strings.Update_Ready_Title, version),
                Content = StatusText.Format(PoolSync.Windows.Resources.Strings.Update_Ready_Text, version),
                PrimaryButtonText = PoolSync.Windows.Resources.Strings.Update_RestartNow,
                CloseButtonText = PoolSync.Windows.Resources.Strings.Update_Later,
                Topmost = true,
            };
            // Only the primary button restarts; closing the box in any other way defers the
            // update.
            if (await box.ShowDialogAsync().ConfigureAwait(true) == Wpf.Ui.Controls.MessageBoxResult.Primary)
            {
                await RestartForUpdateAsync().ConfigureAwait(true);
            }
            else
            {
                _host?.DeferUpdate();
            }
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged.
            _log.LogWarning("Não foi possível mostrar o aviso de atualização: {Error}", ex.GetType().Name);
        }
        finally
        {
            _updatePromptOpen = false;
        }
    }

    private async Task RestartForUpdateAsync()
    {
        if (_host is null || _exiting)
        {
            return;
        }

        // While onboarding still waits for the recovery words to be confirmed, the restart is
        // refused and the update deferred.
        if (_onboarding?.ViewModel?.WordsPending == true)
        {
            _notifications?.Show(PoolSync.Windows.Resources.Strings.App_Name, PoolSync.Windows.Resources.Strings.Update_FinishWizardFirst);
            _host.DeferUpdate();
            return;
        }

        var released = false;
        // The host calls the callback only when it is about to restart. The callback removes the
        // tray and shows the updating window, and records in released that it ran.
        await _host.RestartForUpdateAsync(async () =>
        {
            released = true;

            Cleanup("remover o ícone da bandeja", () => _tray?.Dispose());
            _tray = null!;

            await ShowUpdatingWindowAsync().ConfigureAwait(true);
        }).ConfigureAwait(true);

        // Reached when the host's restart returns with the process still alive. The tray is
        // rebuilt only if the callback had removed it and no exit began meanwhile.
        CloseUpdatingWindow();

        if (released && !_exiting)
        {
            _tray = CreateTray();
        }
    }

    /// <summary>
    /// Failures are logged and swallowed so the restart goes ahead without the window.
    /// </summary>
    private async Task ShowUpdatingWindowAsync()
    {
        try
        {
            var window = new UpdatingWindow();
            _updatingWindow = window;
            window.Show();
            window.UpdateLayout();
            await Task.Delay(UpdatingWindowRenderDelay).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _log.LogWarning("Não foi possível mostrar o aviso de atualização: {Error}", ex.GetType().Name);
        }
    }

    private void CloseUpdatingWindow()
    {
        _updatingWindow?.Close();
        _updatingWindow = null;
    }

    private void OnSignedOut()
    {
        _notifications?.Show(PoolSync.Windows.Resources.Strings.Status_SignedOut, PoolSync.Windows.Resources.Strings.StatusDetail_SignedOut);
        // Onboarding opens with a notice; if it is already open, the existing window is only
        // brought forward.
        ShowOnboarding(notice: PoolSync.Windows.Resources.Strings.Onboarding_SignedOutNotice);
    }

    private void ShowOnboarding(string? notice = null)
    {
        if (_exiting || _services is null || _host is null)
        {
            return;
        }

        // Reuses the open onboarding window instead of creating a second one.
        if (_onboarding is not null)
        {
            _onboarding.Show();
            if (_onboarding.WindowState == System.Windows.WindowState.Minimized)
            {
                _onboarding.WindowState = System.Windows.WindowState.Normal;
            }
            _onboarding.Activate();
            return;
        }

        // ToList copies the window collection before any window is hidden.
        foreach (var main in Windows.OfType<MainWindow>().ToList())
        {
            main.Hide();
        }

        var account = _host.Account;
        var locator = JwLibraryLocator.Default();
        // Registering marks the new recovery words as unconfirmed; login and recovery mark them
        // confirmed, and so does WordsConfirmed once the wizard checks them.
        var viewModel = new OnboardingViewModel(
            async (user, password, ct) =>
            {
                var words = await account.RegisterAsync(user, password, ct).ConfigureAwait(true);
                SetRecoveryWordsConfirmed(false);
                return words;
            },
            async (user, password, ct) =>
            {
                await account.LoginAsync(user, password, ct).ConfigureAwait(true);
                SetRecoveryWordsConfirmed(true);
            },
            async (user, phrase, password, ct) =>
            {
                await account.RecoverAsync(user, phrase, password, ct).ConfigureAwait(true);
                SetRecoveryWordsConfirmed(true);
            },
            locator.Locate,
            Random.Shared,
            notice: notice,
            unexpected: ex => _errors?.Show(ex));
        viewModel.WordsConfirmed += () => SetRecoveryWordsConfirmed(true);

        var window = new OnboardingWindow(viewModel);
        var completed = false;
        // Records a finished wizard before closing, so the Closed handler can tell it apart from
        // the user closing the window.
        viewModel.Completed += () =>
        {
            completed = true;
            window.CloseForExit();
        };
        // On close, if still signed in and not exiting, setup finishes. For example, a window
        // closed at the Done step without Completed saves the autostart choice and starts sync but
        // does not open the main window; a window closed earlier passes null and leaves autostart
        // untouched.
        window.Closed += (_, _) =>
        {
            _onboarding = null;
            if (!_exiting && account.IsSignedIn)
            {
                var setup = completed || viewModel.Step == OnboardingStep.Done;
                FinishSetup(setup ? viewModel.StartWithWindows : null, completed);
            }
        };
        _onboarding = window;
        window.Show();
        window.Activate();
    }

    private void SetRecoveryWordsConfirmed(bool confirmed)
    {
        if (_host is null)
        {
            return;
        }

        try
        {
            // Load, change one field, save. Only IO and permission errors are caught, and they are
            // logged without stopping the wizard.
            _host.Settings.Save(_host.Settings.Load() with { RecoveryWordsConfirmed = confirmed });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.LogWarning("Não foi possível salvar o estado das palavras de recuperação: {Error}", ex.GetType().Name);
        }
    }

    private void FinishSetup(bool? startWithWindows, bool openMain)
    {
        if (_host is null)
        {
            return;
        }

        if (startWithWindows is { } autostart)
        {
            try
            {
                _host.Settings.Save(_host.Settings.Load() with { StartWithWindows = autostart });
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _log.LogWarning("Não foi possível salvar as configurações: {Error}", ex.GetType().Name);
            }
            // Runs even when saving failed, using whatever setting the store then holds.
            _host.ApplyAutoStart();
        }

        // Not awaited; sync starts in the background.
        _host.StartSyncAsync();

        if (openMain)
        {
            ShowMainWindow(AppPage.Home);
        }
    }

    private async void ExitApp()
    {
        if (_exiting || _askingExit)
        {
            return;
        }

        // While recovery words are pending, the user must confirm leaving. _askingExit blocks a
        // second prompt, and a refusal returns without exiting.
        if (_onboarding?.ViewModel?.WordsPending == true)
        {
            _askingExit = true;
            try
            {
                if (!await _onboarding.ConfirmExitAsync().ConfigureAwait(true))
                {
                    return;
                }
            }
            finally
            {
                _askingExit = false;
            }
        }

        // Set before any awaits, so other handlers become no-ops during shutdown.
        _exiting = true;
        _host?.StopUpdateChecks();
        _log.LogInformation("Saindo.");
        try
        {
            foreach (var window in Windows.OfType<MainWindow>().ToList())
            {
                window.Hide();
            }
            if (_host is not null)
            {
                var stop = _host.StopSyncAsync();
                // WhenAny races the stop against the timeout: if stopping takes 20 s, the 15 s
                // delay wins, a warning is logged and shutdown continues while the stop task still
                // runs.
                if (await Task.WhenAny(stop, Task.Delay(StopTimeout)).ConfigureAwait(true) != stop)
                {
                    _log.LogWarning("A sincronização não parou em {Seconds} s; saindo mesmo assim.", StopTimeout.TotalSeconds);
                }
            }
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Falha ao parar a sincronização na saída.");
        }
        finally
        {
            // Runs even when stopping threw. The wait is unregistered first so no new show
            // requests arrive, then the tray, wizard, main windows and container are released, and
            // Shutdown comes last.
            Cleanup("liberar o evento da instância única", () => _showWait?.Unregister(null));
            Cleanup("remover o ícone da bandeja", () => _tray?.Dispose());
            Cleanup("fechar o assistente", () => _onboarding?.CloseForExit());
            Cleanup("fechar a janela", () =>
            {
                foreach (var window in Windows.OfType<MainWindow>().ToList())
                {
                    window.CloseForExit();
                }
            });
            Cleanup("liberar os serviços", () => _services?.Dispose());
            Shutdown();
        }
    }

    /// <summary>
    /// Logs and swallows a step's failure so the later cleanup steps still run.
    /// </summary>
    private void Cleanup(string what, Action step)
    {
        try
        {
            step();
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Falha ao {Step} na saída.", what);
        }
    }

    protected override void OnExit(System.Windows.ExitEventArgs e)
    {
        // Also covers shutdown paths that never pass through ExitApp.
        Cleanup("remover o ícone da bandeja", () => _tray?.Dispose());
        base.OnExit(e);
    }

    /// <summary>
    /// Logoff or shutdown does not wait for ExitApp. Everything runs synchronously here, and sync
    /// gets at most SessionEndTimeout to stop. The session end is never cancelled.
    /// </summary>
    protected override void OnSessionEnding(System.Windows.SessionEndingCancelEventArgs e)
    {
        _log.LogInformation("Sessão do Windows terminando.");
        _exiting = true;
        _host?.StopUpdateChecks();
        Cleanup("fechar o assistente", () => _onboarding?.CloseForExit());
        Cleanup("parar a sincronização", () => _host?.StopForSessionEnd(SessionEndTimeout));
        base.OnSessionEnding(e);
    }
}
