/*
 * Runs one sync session at a time and the app's update checks, and reports their state to
 * listeners. StartSyncAsync starts a background session that opens the engine with retries, builds
 * the gateway, coordinator and loop, and runs the loop until its token is cancelled. StopSyncAsync
 * cancels that token and waits for the session and any actions still running from ExecuteAsync.
 * When there is no coordinator, Current falls back to a host snapshot that PublishHost replaces,
 * and each change reaches listeners through a RaiseChanged posted via _post. Update checks run on
 * a timer and are serialized by a semaphore, and a restart for an update waits for syncing to end
 * and stops the session first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using PoolSync.Client.Account;
using PoolSync.Client.Sync;
using PoolSync.Core;
using PoolSync.Core.Sync;
using PoolSync.Desktop;
using PoolSync.Desktop.Db;
using PoolSync.Desktop.JwLibrary;
using PoolSync.Desktop.Storage;
using PoolSync.Desktop.Sync;
using PoolSync.Desktop.Updates;
using PoolSync.Windows.Resources;

namespace PoolSync.Windows;

public sealed class AppHost
{
    /// <summary>
    /// Pause between failed attempts in OpenEngineAsync, including transient server errors that
    /// show Offline.
    /// </summary>
    static readonly TimeSpan BootstrapRetry = TimeSpan.FromSeconds(30);
    readonly Action<Action> _post;
    readonly ILogger _log;
    readonly TimeProvider _time;
    /// <summary>
    /// Holds tasks started by ExecuteAsync that have not finished, so PendingWork can make a stop
    /// wait for them as well as for the session.
    /// </summary>
    readonly HashSet<Task> _actions = new();

    /// <summary>
    /// StartSyncAsync sets _cts and _session together and StopCoreAsync clears them together;
    /// _stopping holds a stop that is still running, so every caller awaits that same stop.
    /// </summary>
    CancellationTokenSource? _cts;
    Task? _session;
    Task? _stopping;
    /// <summary>
    /// Status reported by Current while no coordinator exists; it is always read and written
    /// through Volatile.
    /// </summary>
    CoordinatorSnapshot _hostSnapshot;
    volatile SyncCoordinator? _coordinator;
    volatile SyncLoop? _loop;
    /// <summary>
    /// Set to 1 while a sign-out runs; Interlocked.Exchange lets BeginSignOut and SignOutAsync
    /// proceed only for the first caller, and StartSyncAsync resets it.
    /// </summary>
    int _signingOut;
    readonly IUpdateService? _updates;
    readonly CancellationTokenSource _updateCts = new();
    readonly SemaphoreSlim _updateGate = new(1, 1);
    readonly object _updateStateLock = new();
    Task? _updateLoop;
    /// <summary>
    /// Last version raised through UpdateReady, so later checks that find the same download do not
    /// announce it again.
    /// </summary>
    string? _announcedVersion;
    /// <summary>
    /// Last status kind seen by NoteStatus, kept so it can detect the change into UpdateRequired.
    /// </summary>
    SyncStatusKind _lastKind;
    int _restartingForUpdate;
    UpdateProgress _updateState;

    public AppHost(DesktopPaths paths, ClientAccount account, SettingsStore settings,
        ILogger log, Action<Action> post, TimeProvider? time = null, IUpdateService? updates = null)
    {
        _updates = updates;
        Paths = paths; Account = account; Settings = settings;
        _log = log; _post = post; _time = time ?? TimeProvider.System;

        // Starts as Syncing when an account is present, because the session is expected to start;
        // otherwise it starts as NotConfigured.
        _hostSnapshot = Snapshot(account.IsSignedIn
            ? SyncStatusKind.Syncing : SyncStatusKind.NotConfigured);
        // A sign-out raised by the account goes through the same guarded teardown as one reported
        // by the coordinator.
        account.SignedOut += BeginSignOut;
    }

    public DesktopPaths Paths { get; }
    public ClientAccount Account { get; }
    public SettingsStore Settings { get; }

    public SyncCoordinator? Coordinator => _coordinator;
    public SyncLoop? Loop => _loop;
    /// <summary>
    /// Uses live coordinator state during a session and the host snapshot otherwise.
    /// </summary>
    public CoordinatorSnapshot Current => _coordinator?.Current ?? Volatile.Read(ref _hostSnapshot);

    public event Action? CoordinatorChanged;
    public event Action? SignedOut;
    public event Action<string>? UpdateReady;
    public event Action<UpdateProgress>? UpdateProgressChanged;

    public UpdateProgress UpdateState { get { lock (_updateStateLock) { return _updateState; } } }

    public string? UpdateReadyVersion =>
        _updates is { ReadyToApply: true } ? _updates.ReadyVersion : null;

    public event Action<Exception>? UnexpectedError;

    public async Task StartSyncAsync()
    {
        // Awaiting an unfinished stop first keeps a new session from starting while teardown is
        // still clearing _session and _cts.
        var stopping = _stopping;
        if (stopping is not null)
            await stopping.ConfigureAwait(true);

        if (_session is not null)
            return;

        // Clears the sign-out flag so a sign-out that happens later in this new session can run.
        Volatile.Write(ref _signingOut, 0);
        PublishHost(Snapshot(SyncStatusKind.Syncing));

        var cts = new CancellationTokenSource();
        _cts = cts;
        // The token goes to the session itself, which handles cancellation; passing None makes
        // Task.Run always start it.
        _session = Task.Run(() => RunSessionAsync(cts.Token), CancellationToken.None);
    }

    public Task StopSyncAsync()
    {
        var stopping = _stopping;
        if (stopping is not null)
            return stopping;
        if (_session is null)
            return Task.CompletedTask;

        var stop = StopCoreAsync();
        // If StopCoreAsync finished synchronously, its finally has already cleared _stopping, so
        // storing the completed task here would leave a stale value.
        _stopping = stop.IsCompleted ? null : stop;
        return stop;
    }

    /// <summary>
    /// Bounded, blocking stop for the end of a Windows session: it cancels the token and waits at
    /// most the given timeout. Unlike StopCoreAsync, it leaves _session and _cts set, does not
    /// dispose the source, and ignores both errors and the timeout.
    /// </summary>
    public void StopForSessionEnd(TimeSpan timeout)
    {
        var session = _session;
        var cts = _cts;
        if (session is null || cts is null)
            return;

        try
        {
            cts.Cancel();
            Task.WhenAll(PendingWork(session)).Wait(timeout);
        }
        catch (Exception) { }
    }

    async Task StopCoreAsync()
    {
        // The fields are cleared before the awaits, so ExecuteAsync sees no _cts and starts no new
        // action while the stop is underway.
        var session = _session;
        var cts = _cts;
        _session = null;
        _cts = null;

        try
        {
            await cts.CancelAsync().ConfigureAwait(true);
            // Failures were already reported inside the session and by ExecuteAsync, so they are
            // swallowed here and the stop only waits for completion.
            await Task.WhenAll(PendingWork(session)).ConfigureAwait(true);
        }
        catch (Exception) { }
        finally
        {
            cts.Dispose();
            _stopping = null;
        }
    }

    /// <summary>
    /// Copies the session and the actions current at the time of the call; actions started after
    /// this are not waited for.
    /// </summary>
    Task[] PendingWork(Task session)
    {
        var tasks = new Task[1 + _actions.Count];
        var i = 0;
        tasks[i++] = session;
        foreach (var action in _actions) tasks[i++] = action;
        return tasks;
    }

    public async Task ExecuteAsync(Func<SyncCoordinator, CancellationToken, Task> action, string what)
    {
        // Does nothing when no session is running.
        if (_coordinator is not { } coordinator || _cts is not { } cts)
            return;

        var ct = cts.Token;
        // The action runs on the thread pool with the session token, so a stop cancels it and the
        // cancellation is ignored below only when that token caused it.
        var task = Task.Run(() => action(coordinator, ct), ct);
        _actions.Add(task);
        try
        {
            await task.ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception e)
        {
            _log.LogError(e, "Falha na ação '{Action}'.", what);
            UnexpectedError?.Invoke(e);
        }
        finally { _actions.Remove(task); }
    }

    /// <summary>
    /// Cancellation caused by a stop ends quietly; any other failure logs the error, publishes an
    /// Error status and posts UnexpectedError.
    /// </summary>
    async Task RunSessionAsync(CancellationToken ct)
    {
        try
        {
            await RunSessionCoreAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "A sincronização parou por um erro inesperado.");
            PublishHost(Snapshot(SyncStatusKind.Error));
            _post(() => UnexpectedError?.Invoke(ex));
        }
    }

    async Task RunSessionCoreAsync(CancellationToken ct)
    {
        var engine = await OpenEngineAsync(ct).ConfigureAwait(false);
        // A null engine means cancellation, sign-out, a local reset or a required update, and each
        // of these has already published its own status.
        if (engine is null)
            return;

        var locator = JwLibraryLocator.Default();
        var jw = new JwLibraryProcess(_time);
        var backups = new BackupRing(Paths, _time);
        var gateway = new JwLibraryGateway(locator, new DbReader(Paths),
            new SafeDbWriter(Paths, backups, jw), backups);
        // The watcher takes a delegate, so the database location is found again through the
        // locator each time the watcher calls it; the watcher is disposed when the loop ends.
        using var watcher = new DbWatcher(() => locator.Locate().Location, _time);

        var coordinator = new SyncCoordinator(
            engine, new SuppressingGateway(gateway, watcher), jw, Settings,
            new AppliedStateStore(Paths.AppliedFile), _time);
        var loop = new SyncLoop(coordinator, engine, Account.Client, jw, watcher, _time);

        // Handlers are attached and the fields set before RaiseChanged is posted, so listeners
        // that read Coordinator or Loop see the new objects.
        coordinator.Changed += OnCoordinatorChanged;
        loop.UnexpectedError += OnLoopError;
        _coordinator = coordinator;
        _loop = loop;
        _post(RaiseChanged);
        ApplyAutoStart();

        _log.LogInformation("Sincronização iniciada.");
        try
        {
            await loop.RunAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            // After the fields are cleared, Current falls back to the host snapshot.
            coordinator.Changed -= OnCoordinatorChanged;
            loop.UnexpectedError -= OnLoopError;
            _loop = null;
            _coordinator = null;
            _log.LogInformation("Sincronização parada.");
        }
    }

    async Task<SyncEngine?> OpenEngineAsync(CancellationToken ct)
    {
        var reported = false;
        // The order of the catch clauses decides the result. Cancellation stops quietly, any
        // failure after a sign-out stops quietly, and transient server errors show Offline and
        // retry. Unreadable local state forces a sign-out, version mismatches show UpdateRequired
        // and stop, and anything else shows Error and retries.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                return await Account.OpenEngineAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return null;
            }
            catch (Exception) when (!Account.IsSignedIn)
            {
                return null;
            }
            catch (SyncServerException e) when (e.IsTransient)
            {
                _log.LogInformation("Sem conexão ao abrir a sincronização; nova tentativa em {Seconds} s.",
                    BootstrapRetry.TotalSeconds);
                PublishHost(Snapshot(SyncStatusKind.Offline));
            }
            catch (LocalStateAccessException)
            {
                _log.LogWarning("Estado local ilegível; é preciso entrar de novo.");
                Account.ForgetLocally();
                BeginSignOut();
                return null;
            }
            catch (Exception e) when (e is UpdateRequiredException or UnsupportedSchemaException)
            {
                _log.LogWarning("A conta exige uma versão mais nova do app.");
                PublishHost(Snapshot(SyncStatusKind.UpdateRequired));
                return null;
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Falha ao abrir a sincronização; nova tentativa em {Seconds} s.",
                    BootstrapRetry.TotalSeconds);
                PublishHost(CoordinatorSnapshot.Initial with
                {
                    Status = new CoordinatorStatus(SyncStatusKind.Error,
                        Message: Strings.StatusDetail_BootstrapFailed)
                });
                // Only the first unexpected failure in each open attempt is raised to the UI, so a
                // retry every 30 seconds does not raise it again.
                if (!reported)
                {
                    reported = true;
                    _post(() => UnexpectedError?.Invoke(ex));
                }
            }

            try
            {
                // The delay uses the injected TimeProvider, and a cancellation here ends the
                // attempt with null.
                await Task.Delay(BootstrapRetry, _time, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return null;
            }
        }
        return null;
    }

    void OnCoordinatorChanged(CoordinatorSnapshot snapshot)
    {
        // If the coordinator reports SignedOut, for example after the server drops this PC, the
        // full local teardown starts.
        if (snapshot.Status.Kind == SyncStatusKind.SignedOut)
            BeginSignOut();
        _post(RaiseChanged);
    }

    void OnLoopError(Exception ex)
    {
        _log.LogError(ex, "Erro inesperado no ciclo de sincronização.");
        _post(() => UnexpectedError?.Invoke(ex));
    }

    void BeginSignOut()
    {
        if (Interlocked.Exchange(ref _signingOut, 1) == 1)
            return;
        // The rest of the work is posted, so it runs through _post instead of on the thread that
        // raised the event.
        _post(() => _ = CompleteSignOutAsync());
    }

    /// <summary>
    /// Steps run in order: publish SignedOut, stop the session, forget the account, run the
    /// cleanup, then notify. Failures are logged and reported rather than thrown, and _signingOut
    /// stays 1 until the next StartSyncAsync.
    /// </summary>
    async Task CompleteSignOutAsync(Action? cleanup = null)
    {
        try
        {
            _log.LogWarning("Este PC saiu da conta.");
            PublishHost(Snapshot(SyncStatusKind.SignedOut));

            await StopSyncAsync().ConfigureAwait(true);

            Account.ForgetLocally();
            cleanup?.Invoke();
            RaiseChanged();
            SignedOut?.Invoke();
        }
        catch (Exception e)
        {
            _log.LogError(e, "Falha ao sair da conta.");
            UnexpectedError?.Invoke(e);
        }
    }

    public async Task SignOutAsync(Action? cleanup = null)
    {
        // Uses the same flag as BeginSignOut, so a server-side sign-out and a user sign-out cannot
        // both run the teardown.
        if (Interlocked.Exchange(ref _signingOut, 1) == 1)
            return;

        try
        {
            await StopSyncAsync().ConfigureAwait(true);
            await Account.SignOutAsync(CancellationToken.None).ConfigureAwait(true);
        }
        catch (Exception)
        {
            // If stopping or the server sign-out fails, the flag is reset, syncing resumes when
            // the account is still present, and the exception reaches the caller.
            Volatile.Write(ref _signingOut, 0);
            if (Account.IsSignedIn)
                _ = StartSyncAsync();
            throw;
        }

        await CompleteSignOutAsync(cleanup).ConfigureAwait(true);
    }

    public async Task DeleteAccountAsync(string password, CancellationToken ct)
    {
        var credentials = Account.Credentials
            ?? throw new InvalidOperationException("Nenhuma conta neste PC.");

        // If the server deletion throws, no sign-out happens and the exception propagates to the
        // caller.
        await Task.Run(() => Account.Accounts.DeleteAccountAsync(
            credentials.Username, password, ct), CancellationToken.None).ConfigureAwait(true);

        BeginSignOut();
    }

    /// <summary>
    /// The cleanup runs inside the sign-out after the session has stopped; ClearLocalData returns
    /// how many items failed, a nonzero count is only logged, and EnsureCreated runs in either
    /// case.
    /// </summary>
    public Task ClearLocalDataAsync() => SignOutAsync(() =>
    {
        var failed = Paths.ClearLocalData();
        if (failed > 0)
            _log.LogWarning("{Count} item(ns) dos dados locais não puderam ser apagados.", failed);
        Paths.EnsureCreated();
    });

    public static readonly TimeSpan UpdateInterval = TimeSpan.FromHours(6);

    public void StartUpdateChecks()
    {
        // Runs only for an installed app and only once, because _updateLoop is never cleared.
        if (_updates is not { IsInstalled: true } || _updateLoop is not null)
            return;

        var ct = _updateCts.Token;
        _updateLoop = Task.Run(() => UpdateLoopAsync(ct), CancellationToken.None);
    }

    public void StopUpdateChecks()
    {
        try
        {
            // Cancelling this shared token also ends checks started for UpdateRequired and any
            // restart waiting in RestartForUpdateAsync.
            _updateCts.Cancel();
        }
        catch (ObjectDisposedException) { }
    }

    async Task UpdateLoopAsync(CancellationToken ct)
    {
        try
        {
            using var timer = new PeriodicTimer(UpdateInterval, _time);
            // do-while runs a check at once and then one on each timer tick, every six hours.
            do
            {
                await CheckUpdatesNowAsync(ct).ConfigureAwait(false);
            }
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false));
        }
        catch (OperationCanceledException) { }
    }

    void PublishUpdateState(UpdateProgress state)
    {
        lock (_updateStateLock)
        {
            // An unchanged state is not published again; posting inside the lock keeps the posted
            // events in the same order as the state changes.
            if (_updateState == state) return;
            _updateState = state;
            _post(() => UpdateProgressChanged?.Invoke(state));
        }
    }

    /// <summary>
    /// State to return to after a cancellation or failure: Ready at 100 when a download is already
    /// waiting, otherwise the default idle value.
    /// </summary>
    UpdateProgress RestingState() => _updates is { ReadyToApply: true } ready
        ? new UpdateProgress(UpdatePhase.Ready, 100, ready.ReadyVersion)
        : default;

    public async Task<UpdateCheckOutcome> CheckUpdatesNowAsync(CancellationToken ct = default)
    {
        var updates = _updates;
        if (updates is not { IsInstalled: true })
            return new UpdateCheckOutcome(UpdateCheckStatus.NotInstalled);

        // Serializes timer, manual and required-update checks, and the wait itself can be
        // cancelled.
        await _updateGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            PublishUpdateState(new UpdateProgress(UpdatePhase.Checking));
            // Download percentages are clamped, so a report of 105 is shown as 100 and -3 as 0.
            var progress = new InlineProgress(
                p => PublishUpdateState(new UpdateProgress(UpdatePhase.Downloading, Math.Clamp(p, 0, 100))));

            if (!await updates.CheckAndDownloadAsync(progress, ct).ConfigureAwait(false))
            {
                PublishUpdateState(default);
                return new UpdateCheckOutcome(UpdateCheckStatus.UpToDate);
            }

            // A missing ReadyVersion becomes an empty string, which is also compared against
            // _announcedVersion.
            var version = updates.ReadyVersion ?? "";
            PublishUpdateState(new UpdateProgress(UpdatePhase.Ready, 100, version));
            if (_announcedVersion != version)
            {
                _announcedVersion = version;
                _log.LogInformation("Atualização {Version} baixada e pronta.", version);
                _post(() => { RaiseChanged(); UpdateReady?.Invoke(version); });
            }
            return new UpdateCheckOutcome(UpdateCheckStatus.Ready, version);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // A cancelled check restores the resting state and rethrows, so callers such as
            // CheckForRequiredUpdateAsync can tell it apart from a failure.
            PublishUpdateState(RestingState());
            throw;
        }
        catch (Exception e)
        {
            PublishUpdateState(RestingState());
            // Only the exception type name is logged.
            _log.LogWarning("Não foi possível verificar atualizações: {Error}", e.GetType().Name);
            return new UpdateCheckOutcome(UpdateCheckStatus.Failed);
        }
        finally
        {
            _updateGate.Release();
        }
    }

    public async Task RestartForUpdateAsync(Func<Task>? beforeApply = null)
    {
        var updates = _updates;
        // Requires a downloaded update and allows only one restart attempt at a time.
        if (updates is not { ReadyToApply: true } ||
            Interlocked.Exchange(ref _restartingForUpdate, 1) == 1)
            return;

        var ct = _updateCts.Token;
        try
        {
            // Lets a running sync cycle finish before the session is stopped.
            await WaitWhileSyncingAsync(ct).ConfigureAwait(true);

            await StopSyncAsync().ConfigureAwait(true);
            // Checked after the stop, so a StopUpdateChecks during teardown aborts before anything
            // is installed.
            ct.ThrowIfCancellationRequested();

            _log.LogInformation("Reiniciando para instalar a versão {Version}.", updates.ReadyVersion);
            PublishUpdateState(new UpdateProgress(UpdatePhase.Installing, 100, updates.ReadyVersion));
            if (beforeApply is not null)
                await beforeApply().ConfigureAwait(true);
            updates.ApplyAndRestart();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            PublishUpdateState(RestingState());
        }
        catch (Exception ex)
        {
            PublishUpdateState(RestingState());
            _log.LogError(ex, "Falha ao aplicar a atualização.");
            // On failure, syncing is restarted if the stop went through and the account is still
            // present.
            if (Account.IsSignedIn && _session is null)
                _ = StartSyncAsync();
            UnexpectedError?.Invoke(ex);
        }
        finally
        {
            // Clearing the flag lets the user try the restart again.
            Volatile.Write(ref _restartingForUpdate, 0);
        }
    }

    public void DeferUpdate()
    {
        try { _updates?.ApplyOnExit(); }
        catch (Exception e)
        {
            _log.LogWarning("Não foi possível agendar a atualização para a saída: {Error}",
                e.GetType().Name);
        }
    }

    /// <summary>
    /// Returns at once unless the status is Syncing; otherwise it completes on the first
    /// CoordinatorChanged that shows another kind. RunContinuationsAsynchronously keeps the
    /// awaiting code from running inside the event handler.
    /// </summary>
    async Task WaitWhileSyncingAsync(CancellationToken ct)
    {
        var current = Current;
        if (current.Status.Kind != SyncStatusKind.Syncing)
            return;

        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnChanged()
        {
            if (Current.Status.Kind != SyncStatusKind.Syncing)
                done.TrySetResult();
        }

        CoordinatorChanged += OnChanged;
        try
        {
            await done.Task.WaitAsync(ct).ConfigureAwait(true);
        }
        finally
        {
            CoordinatorChanged -= OnChanged;
        }
    }

    void PublishHost(CoordinatorSnapshot snapshot)
    {
        // Callers see this only while no coordinator exists, because Current prefers the
        // coordinator's state.
        Volatile.Write(ref _hostSnapshot, snapshot);
        _post(RaiseChanged);
    }

    void RaiseChanged()
    {
        CoordinatorChanged?.Invoke();
        // Runs after the listeners, with the status as it stands now.
        NoteStatus(Current.Status.Kind);
    }

    internal void NoteStatus(SyncStatusKind kind)
    {
        // Only a change into UpdateRequired starts a check: Offline to UpdateRequired starts one,
        // while UpdateRequired to UpdateRequired does not.
        if (kind == SyncStatusKind.UpdateRequired && _lastKind != SyncStatusKind.UpdateRequired)
            _ = CheckForRequiredUpdateAsync();
        _lastKind = kind;
    }

    async Task CheckForRequiredUpdateAsync()
    {
        // CheckUpdatesNowAsync already handles other failures; only the rethrown cancellation is
        // caught here.
        try { await CheckUpdatesNowAsync(_updateCts.Token).ConfigureAwait(true); }
        catch (OperationCanceledException) { }
    }

    public Task TogglePauseAsync()
    {
        // Paused resumes, and any other status pauses; the label only names the action in the
        // error log.
        var paused = Current.Status.Kind == SyncStatusKind.Paused;
        return ExecuteAsync((c, ct) => c.SetPausedAsync(!paused, ct),
            paused ? "retomar" : "pausar");
    }

    public void OpenBackupsFolder()
    {
        // The folder is created first so Explorer has something to open, and the path is quoted in
        // case it contains spaces.
        Directory.CreateDirectory(Paths.BackupsDir);
        var psi = new ProcessStartInfo("explorer.exe", $"\"{Paths.BackupsDir}\"")
        {
            UseShellExecute = true
        };
        Process.Start(psi)?.Dispose();
    }

    internal void ApplyAutoStart()
    {
        try
        {
            var autoStart = new AutoStart(@"Software\Microsoft\Windows\CurrentVersion\Run", "PoolSyncLibrary");
            // The setting is loaded on each call, so the Run entry always follows the saved value.
            if (Settings.Load().StartWithWindows)
                autoStart.Enable(StableExePath());
            else
                autoStart.Disable();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                      or System.Security.SecurityException)
        {
            _log.LogWarning("Não foi possível ajustar o início automático: {Error}", e.GetType().Name);
        }
    }

    /// <summary>
    /// Prefers the path inside the Velopack-managed content folder when the locator is set and its
    /// Update.exe exists; any other case, including an exception, falls back to the exe in the base
    /// directory.
    /// </summary>
    internal static string StableExePath()
    {
        try
        {
            if (Velopack.Locators.VelopackLocator.IsCurrentSet)
            {
                var locator = Velopack.Locators.VelopackLocator.Current;
                if (locator?.AppContentDir is { } content &&
                    locator.ThisExeRelativePath is { } exe &&
                    locator.UpdateExePath is { } update &&
                    File.Exists(update))
                {
                    return Path.Combine(content, exe);
                }
            }
        }
        catch (Exception) { }
        return Path.Combine(AppContext.BaseDirectory, "PoolSyncLibrary.exe");
    }

    static CoordinatorSnapshot Snapshot(SyncStatusKind kind) => CoordinatorSnapshot.Initial with
    {
        Status = new CoordinatorStatus(kind)
    };

    /// <summary>
    /// Calls the delegate synchronously on each Report, whereas Progress&lt;T&gt; posts to a
    /// captured context.
    /// </summary>
    sealed class InlineProgress(Action<int> report) : IProgress<int>
    {
        public void Report(int value) => report(value);
    }
}
