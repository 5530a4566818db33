// Motor de sincronização: orquestra o cursor do servidor, a fila de envio e o aplicador.
//
// Conduta de sempre (do servidor ao estado local):
// 1. aplicar localmente + selar em changeset(s) + gravar na outbox (na mesma escrita =
//    atômico: entrar na outbox é o que garante o envio depois);
// 2. tentar enviar a outbox inteira, em ordem; falha de rede ⇒ para e tenta depois;
// 3. puxar por cursor até has_more=false: abrir cada pacote, aplicar e avançar o cursor;
//    pacote ILEGÍVEL (AEAD) ⇒ conta em "pulados" e avança;
//    410 cursor_expired ⇒ re-bootstrap do snapshot e puxar de novo o que sobrou por cima
//    (aplicador idempotente).
//
// Snapshot periódico: a cada N pacotes puxados, gera um snapshot de paz de espírito.
// Não é obrigatório (re-bootstrap cobre), mas mantém o re-bootstrap rápido.
using System.Linq;
using PoolSync.Core.Crypto;
using PoolSync.Core.Model;
using PoolSync.Core.Net;
using PoolSync.Protocol;

namespace PoolSync.Core.Sync;

/// <summary>Resultado de um ciclo de sincronização, para a interface decidir o que mostrar.</summary>
public sealed record SyncResult(
    StudyState State,
    IReadOnlyList<Conflict> Conflicts,
    IReadOnlyList<DeviceDto> NewDevices,
    int SkippedPackages);

/// <summary>
/// Every public entry point holds _gate, and the private flow assumes it is held. State is saved
/// after each step so an interrupted cycle resumes where it stopped.
/// </summary>
public sealed class SyncEngine
{
    /// <summary>A cada tantos pacotes puxados, um snapshot de paz de espírito.</summary>
    public const int DefaultSnapshotEvery = 500;
    /// <summary>
    /// Operations are sealed in chunks of at most this many. For example, 450 ops give changesets
    /// of 200, 200 and 50.
    /// </summary>
    public const int MaxOperationsPerChangeset = 200;

    public static readonly TimeSpan DeviceCheckInterval = TimeSpan.FromMinutes(15);

    private readonly ISyncApi _api;
    private readonly byte[] _accountKey;
    private readonly string _statePath;
    private readonly Func<DateTimeOffset> _now;
    private readonly int _snapshotEvery;
    private readonly HybridLogicalClock _clock;
    private readonly SemaphoreSlim _gate = new(1, 1);

    private LocalState _local;
    private SyncState _sync;
    private int _skipped;

    private SyncEngine(ISyncApi api, byte[] accountKey, string statePath, LocalState local,
                       Func<DateTimeOffset>? now, int snapshotEvery)
    {
        _api = api;
        _accountKey = accountKey;
        _statePath = statePath;
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _snapshotEvery = snapshotEvery;
        _local = local;
        _sync = local.Sync.ToSyncState();
        _clock = new HybridLogicalClock(local.DeviceId, () => _now().ToUnixTimeMilliseconds());
        // Resumes the persisted clock so stamps keep growing across restarts.
        _clock.Restore(local.ClockWallMs, local.ClockCounter);
    }

    public LocalState Local => _local;
    public SyncState Current => _sync;

    /// <summary>Abre o motor, restaurando o estado local ou, se não há estado gravado,
    /// criando um novo a partir do que está no servidor.</summary>
    public static async Task<SyncEngine> OpenAsync(
        ISyncApi api, byte[] accountKey, string statePath, string deviceId,
        Func<DateTimeOffset>? now = null, int snapshotEvery = DefaultSnapshotEvery,
        CancellationToken ct = default)
    {
        var loaded = LocalStore.Load(statePath, accountKey);
        if (loaded is not null && loaded.DeviceId != deviceId)
        {
            // Outro aparelho da mesma conta (backup de outro dispositivo, etc.): trocar de
            // identidade sem sincronizar deixaria a outbox e o sync state apontando para um
            // dono que não é mais este — os destaques seriam empurrados com o id errado.
            throw new PoolSyncCryptoException(
                "O estado local pertence a outro aparelho da conta; é preciso sincronizar de novo.");
        }
        var engine = new SyncEngine(api, accountKey, statePath,
            loaded ?? LocalState.New(deviceId), now, snapshotEvery);
        // Only a missing state file bootstraps; BootstrapAsync saves the new state itself.
        if (loaded is null) await engine.BootstrapAsync(ct).ConfigureAwait(false);
        return engine;
    }

    /// <summary>Detecta o que o usuário fez no estudo entre duas fotografias do estado,
    /// aplica localmente, sela e tenta enviar.</summary>
    public Task<SyncResult> SyncAsync(StudyState deviceBefore, StudyState deviceNow, CancellationToken ct = default)
        => SyncAsync(deviceBefore, deviceNow, static l => l, ct);

    /// <summary>Igual a <see cref="SyncAsync(StudyState, StudyState, CancellationToken)"/>
    /// e, dentro da mesma escrita do estado local, aplica <paramref name="alsoUpdate"/> ao
    /// estado local (<see cref="LocalState"/>). Assim a outbox e a atualização do estado
    /// local são gravadas juntas.</summary>
    /// <remarks>
    /// <para><paramref name="alsoUpdate"/> corre também se a detecção não achar nada: o
    /// recebedor precisa reescrever o estado mesmo quando a fotografia só aplica alterações
    /// recebidas.</para>
    /// </remarks>
    public async Task<SyncResult> SyncAsync(StudyState deviceBefore, StudyState deviceNow,
                                            Func<LocalState, LocalState> alsoUpdate, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Capture and commit happen before any network call, so the outbox is persisted even
            // if push fails.
            var (newSync, ops) = LocalChanges.Capture(_sync, deviceBefore, deviceNow, _clock);
            Commit(newSync, ops, alsoUpdate);
            return await RunCycleAsync(ct).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    /// <summary>Aplica operações já prontas, sela, envia e sincroniza.</summary>
    public async Task<SyncResult> ApplyLocalOperationsAsync(
        IEnumerable<Operation> operations, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try { return await ApplyAndCycleAsync(operations.ToList(), ct).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    /// <summary>Como <see cref="ApplyLocalOperationsAsync(IEnumerable{Operation},CancellationToken)"/>,
    /// mas as operações são pedidas dentro da escrita atômica do estado: quem as cria lê o
    /// estado e o relógio sem que outra escrita caiba no meio.</summary>
    public async Task<SyncResult> ApplyLocalOperationsAsync(
        Func<SyncState, HybridLogicalClock, IEnumerable<Operation>> build, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // build runs under the gate with the current state and clock; no other write can land
            // between its reads and the commit.
            return await ApplyAndCycleAsync(build(_sync, _clock).ToList(), ct).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    /// <summary>Altera o estado local do aparelho de forma atômica com o que mais estiver
    /// gravando nele: dois pedidos nunca se pisam.</summary>
    public async Task UpdateAsync(Func<LocalState, LocalState> change, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            _local = change(_local);
            Save();
        }
        finally { _gate.Release(); }
    }

    /// <summary>Confere, quando chegou a hora, se apareceu aparelho novo na conta e devolve
    /// os aparelhos novos ainda não mostrados.</summary>
    public async Task<IReadOnlyList<DeviceDto>> CheckNewDevicesAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await CheckDevicesAsync(ct).ConfigureAwait(false);
            return TakePendingNewDevices();
        }
        finally { _gate.Release(); }
    }

    // ---------- fluxo ----------

    private async Task BootstrapAsync(CancellationToken ct)
    {
        // Without a snapshot the cursor stays where LocalState.New left it and the pull replays
        // the history.
        var latest = await _api.GetLatestSnapshotAsync(ct).ConfigureAwait(false);
        if (latest is not null)
        {
            var snapshot = SnapshotCodec.Open(_accountKey, latest.Id, latest.UpToSeq, latest.Blob);
            _sync = snapshot.State.ToSyncState();
            // Every stamp in the snapshot is observed, so local edits made afterwards sort after
            // it.
            foreach (var (_, v) in _sync.Versions) _clock.Observe(v.Timestamp);
            _local = _local with { Cursor = latest.UpToSeq, LastSnapshotUpToSeq = latest.UpToSeq };
        }
        await PullAsync(ct).ConfigureAwait(false);
        Save();
    }

    /// <summary>Cursor perdido (410): re-bootstrap do snapshot e, do histórico que sobrou por
    /// cima, o aplicador reaplica tudo (idempotente).</summary>
    private async Task RebootstrapAsync(CancellationToken ct)
    {
        var latest = await _api.GetLatestSnapshotAsync(ct).ConfigureAwait(false)
            ?? throw new SyncServerException(ErrorCodes.CursorExpired, "Histórico apagado e sem snapshot no servidor.", 410);
        // A snapshot not beyond the cursor cannot fill the gap. This 410 propagates, because only
        // the pull in RunCycleAsync is caught.
        if (latest.UpToSeq <= _local.Cursor)
            throw new SyncServerException(ErrorCodes.CursorExpired,
                "Histórico do servidor incompleto e sem snapshot mais novo; tente mais tarde.", 410);
        var snapshot = SnapshotCodec.Open(_accountKey, latest.Id, latest.UpToSeq, latest.Blob);
        // Conflicts are kept locally, because snapshots are sealed without them.
        _sync = snapshot.State.ToSyncState() with { Conflicts = _sync.Conflicts };
        foreach (var (_, v) in _sync.Versions) _clock.Observe(v.Timestamp);
        _local = _local with { Cursor = latest.UpToSeq, LastSnapshotUpToSeq = latest.UpToSeq };
        // Saved before pulling, so a failed pull resumes from the snapshot's cursor.
        Save();
        // A second 410 here is not caught again and reaches the caller.
        await PullAsync(ct).ConfigureAwait(false);
    }

    private async Task<SyncResult> ApplyAndCycleAsync(List<Operation> ops, CancellationToken ct)
    {
        var sync = _sync;
        foreach (var op in ops)
        {
            // Ops may carry stamps from elsewhere, so the clock must move past them before the
            // next local stamp.
            _clock.Observe(op.Timestamp);
            sync = Applier.ApplyLocal(sync, op);
        }
        Commit(sync, ops);
        return await RunCycleAsync(ct).ConfigureAwait(false);
    }

    private async Task<SyncResult> RunCycleAsync(CancellationToken ct)
    {
        // Only the device check is allowed to fail silently; push and pull errors end the cycle.
        try { await CheckDevicesAsync(ct).ConfigureAwait(false); }
        catch (SyncServerException) { /* sem aviso, volta a tentar em breve */ }
        // The push comes before the pull, so this device's own changesets come back in the same
        // pull and the cursor covers them.
        await PushOutboxAsync(ct).ConfigureAwait(false);
        try { await PullAsync(ct).ConfigureAwait(false); }
        catch (SyncServerException e) when (e.Code == ErrorCodes.CursorExpired)
        {
            await RebootstrapAsync(ct).ConfigureAwait(false);
        }
        await MaybeSnapshotAsync(ct).ConfigureAwait(false);

        var newDevices = TakePendingNewDevices();
        Save();
        var result = new SyncResult(_sync.State,
            _sync.Conflicts.Values.ToList(), newDevices, _skipped);
        // Resets only when a result is reported; if the cycle throws, skips carry over to the next
        // result.
        _skipped = 0;
        return result;
    }

    private IReadOnlyList<DeviceDto> TakePendingNewDevices()
    {
        // Handed out once: the list is cleared and saved before it is returned.
        var pending = _local.PendingNewDevices ?? [];
        if (pending.Count == 0) return [];
        _local = _local with { PendingNewDevices = [] };
        Save();
        return pending;
    }

    private void Commit(SyncState newSync, IReadOnlyList<Operation> ops,
                        Func<LocalState, LocalState>? alsoUpdate = null)
    {
        var items = new List<OutboxItem>();
        foreach (var chunk in ops.Chunk(MaxOperationsPerChangeset))
            SealInto(items, chunk);
        var local = _local;
        // New items go after the existing ones, keeping send order.
        if (items.Count > 0) local = local with { Outbox = [.. local.Outbox, .. items] };
        // alsoUpdate sees the outbox already extended, and its result is saved in the same write.
        if (alsoUpdate is not null) local = alsoUpdate(local);
        // Reached only if every chunk sealed. A change too large to seal throws before the state
        // or outbox is touched.
        _sync = newSync;
        _local = local;
        Save();
    }

    private void SealInto(List<OutboxItem> items, Operation[] chunk)
    {
        var cs = new Changeset(Guid.NewGuid(), chunk);
        var blob = ChangesetCodec.Seal(_accountKey, cs);
        // An oversized blob is split in halves until each part fits. For example, 200 ops become
        // 100 and 100, then 50 and 50.
        if (blob.Length <= ApiLimits.MaxChangesetBytes)
        {
            items.Add(new OutboxItem(cs.Id, blob));
            return;
        }
        if (chunk.Length == 1)
            throw new PoolSyncException("Uma alteração é grande demais para sincronizar.");
        var half = chunk.Length / 2;
        SealInto(items, chunk[..half]);
        SealInto(items, chunk[half..]);
    }

    private async Task PushOutboxAsync(CancellationToken ct)
    {
        // Oldest first. The first failure propagates and leaves that item at the head for the next
        // cycle, resent with the same id.
        while (_local.Outbox.Count > 0)
        {
            var first = _local.Outbox[0];
            await _api.PushChangesetAsync(first.Id, first.Blob, ct).ConfigureAwait(false);
            // Removed by id only after the server acknowledged it, then saved at once.
            _local = _local with { Outbox = _local.Outbox.Where(o => o.Id != first.Id).ToList() };
            Save();
        }
    }

    private async Task PullAsync(CancellationToken ct)
    {
        while (true)
        {
            var page = await _api.GetChangesetsAsync(_local.Cursor, ApiLimits.PageLimit, ct).ConfigureAwait(false);
            // HasMore with an empty page would loop forever without moving the cursor, so it
            // counts as an invalid response.
            if (page?.Items is null || page.Items.Any(i => i is null) || (page.HasMore && page.Items.Count == 0))
                throw InvalidResponse();

            foreach (var item in page.Items)
            {
                // Sequences must be contiguous: with cursor 41, the next item must be 42.
                if (item.Seq != _local.Cursor + 1)
                {
                    // O servidor nunca remenda a sequência; se a promessa aparecer quebrada do
                    // nada (bug ou adulteração), sigo pelo snapshot de novo — a outbox e a
                    // chave de idempotência deixam o reenvio inócuo.
                    Save();
                    throw new SyncServerException(ErrorCodes.CursorExpired,
                        "Histórico do servidor incompleto; é preciso sincronizar de novo a partir do snapshot.", 410);
                }
                Changeset? cs;
                try
                {
                    cs = ChangesetCodec.TryOpen(_accountKey, item.Id, item.Blob);
                }
                catch (PoolSyncException)
                {
                    // Outro aparelho mandou coisa que este não entende (formato novo): não é
                    // defeito do pacote e não pode avançar a sequência, senão a atualização do
                    // aplicativo veria esse pacote como antigo e o pularia.
                    Save();
                    throw;
                }
                // A null result means an unreadable package. It is counted and skipped, and the
                // cursor still advances past it.
                if (cs is null)
                {
                    _skipped++;
                    _local = _local with { Cursor = item.Seq };
                    continue;
                }
                // The cursor advances only after all of the changeset's ops have been applied.
                foreach (var op in cs.Operations) _sync = Applier.ApplyRemote(_sync, op, _clock);
                _local = _local with { Cursor = item.Seq };
            }
            Save();
            if (!page.HasMore) break;
        }
    }

    private async Task MaybeSnapshotAsync(CancellationToken ct)
    {
        // A snapshot is due when none has been taken yet or at least N packages were pulled since
        // the last one. With the last at 1000 and N = 500, it becomes due at cursor 1500. It is
        // also skipped at cursor 0, while unsent changes sit in _sync without a sequence, and
        // before the retry point.
        if (!(_local.LastSnapshotUpToSeq < 0 || _local.Cursor - _local.LastSnapshotUpToSeq >= _snapshotEvery)
            || _local.Cursor == 0 || _local.Outbox.Count > 0 || _local.Cursor < _local.SnapshotRetryAfterSeq)
            return;
        var snapshot = new Snapshot(Guid.NewGuid(), _local.Cursor,
            SyncStateDto.From(_sync, withConflicts: false));
        var blob = SnapshotCodec.Seal(_accountKey, snapshot);
        // An oversized snapshot is not sent; the next try waits one more batch of N packages.
        if (blob.Length > ApiLimits.MaxSnapshotBytes)
        {
            _local = _local with { SnapshotRetryAfterSeq = _local.Cursor + _snapshotEvery };
            return;
        }
        try
        {
            await _api.PutSnapshotAsync(new SnapshotDto(snapshot.Id, snapshot.UpToSeq, blob), ct).ConfigureAwait(false);
        }
        catch (SyncServerException e)
        {
            // Erro definitivo: só tenta de novo depois de mais um lote de pacotes.
            if (!e.IsTransient) _local = _local with { SnapshotRetryAfterSeq = _local.Cursor + _snapshotEvery };
            // A transient error leaves the retry point unchanged, so the next cycle tries again.
            return;
        }
        // Not saved here; RunCycleAsync saves after this step.
        _local = _local with { LastSnapshotUpToSeq = snapshot.UpToSeq };
    }

    private async Task CheckDevicesAsync(CancellationToken ct)
    {
        var now = _now();
        // Throttled to once per interval. A null last check means check now.
        if (_local.LastDeviceCheck is { } last && now - last < DeviceCheckInterval) return;
        var devices = await _api.GetDevicesAsync(ct).ConfigureAwait(false);
        if (devices is null || devices.Any(d => d is null)) throw InvalidResponse();
        var known = _local.KnownDeviceIds.ToHashSet();
        var current = devices.FirstOrDefault(d => d.Current);
        var pending = (_local.PendingNewDevices ?? []).ToList();
        // A device is new when it is not this one, was not known before, and was created after
        // this device. Without the current device in the list, none is flagged. Ids already
        // pending are not added twice.
        if (current is not null)
            foreach (var d in devices.Where(d => !d.Current && !known.Contains(d.Id) && d.CreatedAt > current.CreatedAt))
                if (pending.All(p => p.Id != d.Id)) pending.Add(d);

        // The known list is replaced by the server's, so removed devices drop out of it.
        _local = _local with
        {
            KnownDeviceIds = devices.Select(d => d.Id).ToList(),
            LastDeviceCheck = now,
            PendingNewDevices = pending,
        };
        Save();
    }

    private static SyncServerException InvalidResponse() =>
        new(ErrorCodes.InvalidRequest, "Resposta inválida do servidor.", 200);

    private void Save()
    {
        // Every save refreshes the sync DTO, with conflicts, and the clock from memory, so no
        // write carries a stale state or clock.
        var (wall, counter) = _clock.State;
        _local = _local with
        {
            Sync = SyncStateDto.From(_sync, withConflicts: true),
            ClockWallMs = wall,
            ClockCounter = counter,
        };
        LocalStore.Save(_statePath, _accountKey, _local);
    }
}
