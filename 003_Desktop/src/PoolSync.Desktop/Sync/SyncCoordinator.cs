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
    private readonly SemaphoreSlim _gate = new(1, 1);
    private CoordinatorSnapshot _current = CoordinatorSnapshot.Initial;
    private IReadOnlyList<DeviceDto> _newDevices = [];
    private int _skipped;

    public CoordinatorSnapshot Current => Volatile.Read(ref _current);

    /// <summary>O último ciclo parou num obstáculo passageiro (rede, banco ocupado): vale tentar de novo logo.</summary>
    public bool LastCycleFailedTransiently { get; private set; }

    public event Action<CoordinatorSnapshot>? Changed;

    /// <summary>Há o que gravar, mas o JW Library está aberto: quem escuta espera ele fechar e pede outro ciclo.</summary>
    public event Action? WaitForJwLibraryExitRequested;

    /// <summary>Um ciclo automático: respeita "perguntar antes de aplicar".</summary>
    public Task SyncOnceAsync(CancellationToken ct) => RunAsync(applyNow: false, ct);

    /// <summary>Sincronizar agora: grava mesmo com "perguntar antes de aplicar".</summary>
    public Task SyncNowAsync(CancellationToken ct) => RunAsync(applyNow: true, ct);

    private async Task RunAsync(bool applyNow, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            LastCycleFailedTransiently = false;
            await CycleAsync(applyNow, ct).ConfigureAwait(false);
        }
        catch (Exception e) when (StatusFor(e) is { } status)
        {
            LastCycleFailedTransiently = status.Kind is SyncStatusKind.Offline or SyncStatusKind.Error;
            Publish(Current with { Status = status });
            if (status.Kind == SyncStatusKind.WaitingForJwLibraryToClose) WaitForJwLibraryExitRequested?.Invoke();
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task CycleAsync(bool applyNow, CancellationToken ct)
    {
        var config = settings.Load();
        if (config.Paused)
        {
            Publish(Current with { Status = new CoordinatorStatus(SyncStatusKind.Paused) });
            return;
        }

        var located = gateway.Locate();
        if (located.Location is not { } location)
        {
            Publish(Current with { Status = new CoordinatorStatus(SyncStatusKind.JwLibraryNotFound, Message: NotFound(located.Problem)) });
            return;
        }

        Publish(Current with { Status = new CoordinatorStatus(SyncStatusKind.Syncing) });
        var db = gateway.Read(location);
        var baseline = applied.Load()?.State ?? StudyState.Empty; // primeira vez neste PC: junta tudo
        var cursor = engine.Local.Cursor;
        var result = await engine.SyncAsync(baseline, db.State, ct).ConfigureAwait(false);
        var moved = engine.Local.Cursor != cursor;

        var pending = DeviceState.CountDifferences(result.State, db.State);
        CoordinatorStatus? waiting = null;
        if (pending > 0 && config.AskBeforeApplying && !applyNow)
            waiting = new CoordinatorStatus(SyncStatusKind.WaitingForConfirmation, pending);
        else if (pending > 0 && process.IsRunning)
            waiting = new CoordinatorStatus(SyncStatusKind.WaitingForJwLibraryToClose, pending);
        else if (pending > 0)
        {
            try
            {
                db = gateway.Write(location, result.State);
                moved = true;
            }
            catch (JwLibraryOpenException)
            {
                waiting = new CoordinatorStatus(SyncStatusKind.WaitingForJwLibraryToClose, pending);
            }
        }

        // O que está no banco agora já foi para a conta: é o "antes" do próximo ciclo.
        applied.Save(db.State, db.CreatedUtc);
        Settle(waiting ?? (result.Conflicts.Count > 0
            ? new CoordinatorStatus(SyncStatusKind.Conflicts, result.Conflicts.Count)
            : new CoordinatorStatus(SyncStatusKind.Synced)), result, moved);
        if (waiting?.Kind == SyncStatusKind.WaitingForJwLibraryToClose) WaitForJwLibraryExitRequested?.Invoke();
    }

    private void Settle(CoordinatorStatus status, SyncResult result, bool moved)
    {
        _newDevices = [.. _newDevices, .. result.NewDevices.Where(d => _newDevices.All(known => known.Id != d.Id))];
        _skipped += result.SkippedPackages;
        Publish(new CoordinatorSnapshot(status, moved ? time.GetUtcNow() : Current.LastSyncAt,
            result.Conflicts, _newDevices, _skipped, result.State.Count));
    }

    private void Publish(CoordinatorSnapshot snapshot)
    {
        Volatile.Write(ref _current, snapshot);
        Changed?.Invoke(snapshot);
    }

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
