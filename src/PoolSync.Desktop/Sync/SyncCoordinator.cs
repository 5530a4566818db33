using PoolSync.Client.Sync;
using PoolSync.Core;
using PoolSync.Core.Model;
using PoolSync.Core.Sync;
using PoolSync.Desktop.Db;
using PoolSync.Desktop.JwLibrary;
using PoolSync.Desktop.Storage;
using PoolSync.Protocol;

namespace PoolSync.Desktop.Sync;

/// <summary>
/// Um ciclo de sincronização deste PC, serializado com cada ação do usuário: acha e lê o banco do JW Library,
/// manda ao motor o que o usuário fez desde o último estado aplicado, e grava no banco o que veio dos outros
/// aparelhos — com backup e troca segura, só com o JW Library fechado. Cada passo publica um
/// <see cref="CoordinatorSnapshot"/> para a tela.
/// </summary>
public sealed class SyncCoordinator(
    SyncEngine engine,
    IJwLibraryGateway gateway,
    IJwLibraryProcess process,
    SettingsStore settings,
    AppliedStateStore applied,
    TimeProvider time)
{
    /// <summary>
    /// There is a single permit, so cycles, restores, pauses and conflict resolutions never
    /// overlap.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private CoordinatorSnapshot _current = CoordinatorSnapshot.Initial;
    private IReadOnlyList<DeviceDto> _newDevices = [];
    private int _skipped;
    /// <summary>
    /// This flag is set before locating and cleared only after a successful write. If JW Library is
    /// open or missing, later cycles keep running RestoreAsync instead of a normal sync.
    /// </summary>
    private bool _restoring;

    public CoordinatorSnapshot Current => Volatile.Read(ref _current);

    /// <summary>O último ciclo parou num obstáculo passageiro (rede, banco ocupado): vale tentar de novo logo.</summary>
    public bool LastCycleFailedTransiently { get; private set; }

    public event Action<CoordinatorSnapshot>? Changed;

    /// <summary>Há o que gravar, mas o JW Library está aberto: quem escuta espera ele fechar e pede outro ciclo.</summary>
    public event Action? WaitForJwLibraryExitRequested;

    /// <summary>Um ciclo automático: respeita "perguntar antes de aplicar".</summary>
    public Task SyncOnceAsync(CancellationToken ct) => RunAsync(c => CycleAsync(Consent.None, c), ct);

    /// <summary>Sincronizar agora: grava mesmo com "perguntar antes de aplicar".</summary>
    public Task SyncNowAsync(CancellationToken ct) => RunAsync(c => CycleAsync(Consent.ApplyNow, c), ct);

    /// <summary>Grava o que "perguntar antes de aplicar" segurou.</summary>
    public Task ApplyPendingNowAsync(CancellationToken ct) => SyncNowAsync(ct);

    /// <summary>Primeira sincronização deste PC: junta tudo — cada registro daqui sobe como novo.</summary>
    public Task ConfirmFirstSyncAsync(CancellationToken ct) => RunAsync(c => CycleAsync(Consent.MergeFirstSync, c), ct);

    /// <summary>O usuário confirmou as exclusões que a trava segurou: este ciclo passa.</summary>
    public Task ConfirmMassDeletionAsync(CancellationToken ct) => RunAsync(c => CycleAsync(Consent.Deletions, c), ct);

    /// <summary>Pausa (nenhum ciclo toca o banco nem o servidor) ou retoma; a escolha fica nas configurações.</summary>
    public Task SetPausedAsync(bool paused, CancellationToken ct) => RunAsync(c =>
    {
        settings.Save(settings.Load() with { Paused = paused });
        return CycleAsync(Consent.None, c);
    }, ct);

    /// <summary>O estudo da conta substitui o deste JW Library; nada daqui sobe. Com o JW Library aberto, fica
    /// guardada e é o ciclo que roda quando ele fechar.</summary>
    public Task RestoreFromAccountAsync(CancellationToken ct) => RunAsync(async c =>
    {
        _restoring = true;
        if (Locate() is { } location) await RestoreAsync(location, c).ConfigureAwait(false);
    }, ct);

    private async Task RestoreAsync(JwLibraryLocation location, CancellationToken ct)
    {
        // With an empty baseline and an empty local state, no local change is derived; the result
        // is the account's state.
        var result = Take(await engine.SyncAsync(StudyState.Empty, StudyState.Empty, ct).ConfigureAwait(false));
        var db = gateway.Write(location, result.State);
        _restoring = false;
        // This is saved only after the write, so the next cycle's baseline matches what is on
        // disk.
        applied.Save(db.State, db.CreatedUtc);
        Settle(Outcome(result), result);
    }

    /// <summary>Os aparelhos novos já foram vistos: saem do aviso.</summary>
    public void AcknowledgeNewDevices()
    {
        _newDevices = [];
        Publish(Current with { NewDevices = [] });
    }

    /// <summary>O registro que está no estado sincronizado agora, para a tela dos conflitos.</summary>
    public StudyRecord? Find(RecordKey key) => engine.Current.State.Get(key);

    /// <summary>Resolve um conflito como o usuário escolheu e grava o resultado.</summary>
    public Task ResolveConflictAsync(RecordKey key, ConflictChoice choice, CancellationToken ct)
        => ResolveAsync(conflicts => conflicts.Where(c => c.Key == key).Select(c => (c, choice)), ct);

    /// <summary>Resolve todos os conflitos ficando com a versão mais nova de cada um.</summary>
    public Task ResolveAllNewestAsync(CancellationToken ct)
        => ResolveAsync(conflicts => conflicts.Select(c =>
            (c, c.KeptTimestamp.CompareTo(c.DiscardedTimestamp) >= 0 ? ConflictChoice.KeepCurrent : ConflictChoice.KeepOther)), ct);

    private Task ResolveAsync(Func<IEnumerable<Conflict>, IEnumerable<(Conflict Conflict, ConflictChoice Choice)>> choose,
        CancellationToken ct) => RunAsync(async c =>
    {
        // The resolutions are applied locally first, then an ApplyNow cycle writes them even under
        // "ask before applying".
        Take(await engine.ApplyLocalOperationsAsync((sync, clock) => choose(sync.Conflicts.Values)
            .SelectMany(x => SyncConflictResolver.Resolve(sync, x.Conflict, x.Choice, clock)).ToList(), c).ConfigureAwait(false));
        await CycleAsync(Consent.ApplyNow, c).ConfigureAwait(false);
    }, ct);

    /// <summary>O que o usuário autorizou neste ciclo.</summary>
    [Flags]
    private enum Consent { None = 0, ApplyNow = 1, MergeFirstSync = 2, Deletions = 4 }

    private async Task RunAsync(Func<CancellationToken, Task> action, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // This is reset on entry, so it always describes the most recent action only.
            LastCycleFailedTransiently = false;
            await action(ct).ConfigureAwait(false);
        }
        catch (Exception e) when (StatusFor(e) is { } status)
        {
            // Only Offline and Error count as transient, so the loop's backoff retries just those.
            // An exception with no status fails the filter and propagates.
            LastCycleFailedTransiently = status.Kind is SyncStatusKind.Offline or SyncStatusKind.Error;
            Publish(Current with { Status = status });
            if (status.Kind == SyncStatusKind.WaitingForJwLibraryToClose) WaitForJwLibraryExitRequested?.Invoke();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Onde está o banco; sem ele, publica por quê.</summary>
    private JwLibraryLocation? Locate()
    {
        var located = gateway.Locate();
        if (located.Location is null)
            Publish(Current with { Status = new CoordinatorStatus(SyncStatusKind.JwLibraryNotFound, Message: NotFound(located.Problem)) });
        else
            Publish(Current with { Status = new CoordinatorStatus(SyncStatusKind.Syncing) });
        return located.Location;
    }

    private async Task CycleAsync(Consent consent, CancellationToken ct)
    {
        // This is read before this cycle publishes anything, so it says whether the previous cycle
        // stopped at the guard. In that case Hold skips a second backup.
        var held = Current.Status.Kind == SyncStatusKind.MassDeletionGuard;
        var config = settings.Load();
        if (config.Paused)
        {
            Publish(Current with { Status = new CoordinatorStatus(SyncStatusKind.Paused) });
            return;
        }
        if (Locate() is not { } location) return;
        if (_restoring)
        {
            await RestoreAsync(location, ct).ConfigureAwait(false);
            return;
        }

        var db = gateway.Read(location);
        var last = applied.Load();
        // Confirmation is asked only when both sides have records and they differ. Otherwise this
        // falls through to a normal sync with an empty baseline.
        if (last is null && !consent.HasFlag(Consent.MergeFirstSync))
        {
            // Primeira vez neste PC: se os dois lados têm registros diferentes, só o usuário decide.
            var pulled = Take(await engine.SyncAsync(StudyState.Empty, StudyState.Empty, ct).ConfigureAwait(false));
            var account = pulled.State;
            if (db.State.Count > 0 && account.Count > 0 && DeviceState.CountDifferences(db.State, account) > 0)
            {
                Settle(new CoordinatorStatus(SyncStatusKind.FirstSyncConfirmation, LocalCount: db.State.Count, AccountCount: account.Count),
                    pulled);
                return;
            }
        }

        var baseline = last?.State ?? StudyState.Empty;
        var guarded = !consent.HasFlag(Consent.Deletions);
        // The third argument is true when the file's creation time differs from the saved one,
        // meaning the database was replaced since the last apply.
        if (guarded && MassDeletionGuard.Evaluate(baseline, db.State, last is not null && last.DbCreatedUtc != db.CreatedUtc) is { Tripped: true } sent)
        {
            Hold(location, sent, null, held);
            return;
        }

        var result = Take(await engine.SyncAsync(baseline, db.State, ct).ConfigureAwait(false));

        var pending = DeviceState.CountDifferences(result.State, db.State);
        CoordinatorStatus? waiting = null;
        // This second guard checks what would be written: from the disk state to the result.
        if (pending > 0 && guarded && MassDeletionGuard.Evaluate(db.State, result.State, false) is { Tripped: true } received)
        {
            // The engine has already sent the local changes, so the disk state becomes the
            // baseline. The next cycle then does not count them again.
            applied.Save(db.State, db.CreatedUtc);
            Hold(location, received, result, held);
            return;
        }
        if (pending > 0 && config.AskBeforeApplying && !consent.HasFlag(Consent.ApplyNow))
            waiting = new CoordinatorStatus(SyncStatusKind.WaitingForConfirmation, pending);
        else if (pending > 0 && process.IsRunning)
            waiting = new CoordinatorStatus(SyncStatusKind.WaitingForJwLibraryToClose, pending);
        else if (pending > 0)
        {
            try
            {
                // The snapshot of what was written replaces db, so the save below records the new
                // state and creation time.
                db = gateway.Write(location, result.State);
            }
            catch (JwLibraryOpenException)
            {
                waiting = new CoordinatorStatus(SyncStatusKind.WaitingForJwLibraryToClose, pending);
            }
        }

        // O que está no banco agora já foi para a conta: é o "antes" do próximo ciclo.
        applied.Save(db.State, db.CreatedUtc);
        Settle(waiting ?? Outcome(result), result);
        if (waiting?.Kind == SyncStatusKind.WaitingForJwLibraryToClose) WaitForJwLibraryExitRequested?.Invoke();
    }

    /// <summary>A trava disparou: um backup do banco ao entrar nesse estado, e nada sai nem é gravado até a confirmação.</summary>
    private void Hold(JwLibraryLocation location, GuardVerdict verdict, SyncResult? result, bool alreadyHeld)
    {
        if (!alreadyHeld) gateway.Backup(location);
        var status = new CoordinatorStatus(SyncStatusKind.MassDeletionGuard, verdict.Deletions, Guard: verdict);
        if (result is null) Publish(Current with { Status = status });
        else Settle(status, result);
    }

    private static CoordinatorStatus Outcome(SyncResult result) => result.Conflicts.Count > 0
        ? new CoordinatorStatus(SyncStatusKind.Conflicts, result.Conflicts.Count)
        : new CoordinatorStatus(SyncStatusKind.Synced);

    /// <summary>Guarda os aparelhos novos (até o usuário vê-los) e os pacotes pulados de cada resposta do motor.</summary>
    private SyncResult Take(SyncResult result)
    {
        // New devices are deduplicated by Id and accumulate until AcknowledgeNewDevices clears
        // them.
        _newDevices = [.. _newDevices, .. result.NewDevices.Where(d => _newDevices.All(known => known.Id != d.Id))];
        // This count only grows; nothing in this class resets it.
        _skipped += result.SkippedPackages;
        return result;
    }

    private void Settle(CoordinatorStatus status, SyncResult result)
    {
        // LastSyncAt moves only on a real exchange. Waiting, guard and first-sync outcomes keep
        // the previous time.
        var exchanged = status.Kind is SyncStatusKind.Synced or SyncStatusKind.Conflicts;
        Publish(new CoordinatorSnapshot(status, exchanged ? time.GetUtcNow() : Current.LastSyncAt,
            result.Conflicts, _newDevices, _skipped, result.State.Count));
    }

    private void Publish(CoordinatorSnapshot snapshot)
    {
        // This pairs with the Volatile.Read in Current, which the long poll calls from another
        // thread.
        Volatile.Write(ref _current, snapshot);
        Changed?.Invoke(snapshot);
    }

    /// <summary>
    /// Any problem other than NotInstalled, including null, gets the "open it once" message.
    /// </summary>
    private static string NotFound(JwLibraryProblem? problem) => problem == JwLibraryProblem.NotInstalled
        ? "O JW Library não está instalado neste PC."
        : "O JW Library ainda não criou o banco de estudo: abra-o uma vez.";

    /// <summary>O estado de um ciclo que parou num erro conhecido; null deixa o erro subir ao laço.</summary>
    private static CoordinatorStatus? StatusFor(Exception e) => e switch
    {
        SyncServerException { IsTransient: true } => new(SyncStatusKind.Offline),
        SyncServerException { Code: ErrorCodes.InvalidCredentials or ErrorCodes.DeviceRevoked } => new(SyncStatusKind.SignedOut),
        SyncServerException { Code: ErrorCodes.QuotaExceeded or ErrorCodes.DeviceLimit } => new(SyncStatusKind.AccountFull),
        SyncServerException { Code: ErrorCodes.ClientOutdated } or UpdateRequiredException or UnsupportedSchemaException
            => new(SyncStatusKind.UpdateRequired),
        JwLibraryOpenException => new(SyncStatusKind.WaitingForJwLibraryToClose),
        PoolSyncException or LocalStateAccessException or IOException or UnauthorizedAccessException
            => new(SyncStatusKind.Error, Message: e.Message),
        _ => null,
    };
}
