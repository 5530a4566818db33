using PoolSync.Core.Model;

namespace PoolSync.Core.Sync;

/// <summary>Aplica operações ao estado: o último carimbo vence, então todo aparelho converge para o mesmo
/// estado em qualquer ordem; carimbo que não é mais novo que a versão guardada não muda nada (reenvio e eco
/// são inócuos).</summary>
public static class Applier
{
    public static SyncState ApplyLocal(SyncState sync, Operation op) => Apply(sync, op, conflictFrom: null);

    /// <summary>Como <see cref="ApplyLocal"/>, para operação de outro aparelho: se ela partiu de uma versão que não
    /// é a guardada (edição concorrente), as duas ficam num <see cref="Conflict"/>.</summary>
    public static SyncState ApplyRemote(SyncState sync, Operation op, HybridLogicalClock clock)
    {
        // Observed before applying, even if the op is then discarded, so later local stamps always
        // sort after it.
        clock.Observe(op.Timestamp);
        return Apply(sync, op, conflictFrom: op.Timestamp.DeviceId);
    }

    /// <summary>Hash da versão guardada para a chave; null sem versão ou numa exclusão.</summary>
    public static string? HeldHash(SyncState sync, RecordKey key)
        => sync.Versions.TryGetValue(key, out var v) && v.Hash != SyncState.DeletedHash ? v.Hash : null;

    private static SyncState Apply(SyncState sync, Operation op, string? conflictFrom)
    {
        var held = sync.Versions.GetValueOrDefault(op.Key);
        // Equal stamps are discarded too: reapplying the same op after a resend or a re-bootstrap
        // is a no-op.
        if (held is not null && op.Timestamp.CompareTo(held.Timestamp) <= 0)
            return sync;

        // A deletion hashes as null and is stored below as DeletedHash, so it still holds a
        // version for later comparisons.
        var hash = ContentHash.Of(op.Record);
        var conflicts = sync.Conflicts;
        // A remote op conflicts only when three things hold. The held version came from another
        // device. The op did not start from the held content. The op does not land on that same
        // content. Two devices reaching identical content is no conflict. Both sides are kept with
        // their stamps.
        if (op.ResolvesConflict)
            conflicts = conflicts.Remove(op.Key);
        else if (conflictFrom is not null && held is not null && held.Timestamp.DeviceId != conflictFrom
                 && op.BaseHash != HeldHash(sync, op.Key) && hash != HeldHash(sync, op.Key))
            conflicts = conflicts.SetItem(op.Key,
                new Conflict(op.Key, op.Record, op.Timestamp, sync.State.Get(op.Key), held.Timestamp));

        return new SyncState(
            op.Record is null ? sync.State.Remove(op.Key) : sync.State.Set(op.Record),
            sync.Versions.SetItem(op.Key, new VersionInfo(hash ?? SyncState.DeletedHash, op.Timestamp)),
            conflicts);
    }
}

/// <summary>O que o usuário fez no aparelho entre duas fotografias do estudo, em operações.</summary>
public static class LocalChanges
{
    /// <summary>Uma operação por chave cujo conteúdo mudou entre <paramref name="deviceBefore"/> e
    /// <paramref name="deviceNow"/> (registro ou exclusão), partindo da versão que o aparelho tinha, já aplicada ao
    /// estado. Mudança que o estado sincronizado já tem não vira operação.</summary>
    public static (SyncState Sync, IReadOnlyList<Operation> Operations) Capture(
        SyncState sync, StudyState deviceBefore, StudyState deviceNow, HybridLogicalClock clock)
    {
        var ops = new List<Operation>();
        // Ordinal key order gives a deterministic op order and stamp sequence for the same pair of
        // snapshots.
        foreach (var key in deviceBefore.Records.Keys.Union(deviceNow.Records.Keys).OrderBy(k => k.ToString(), StringComparer.Ordinal))
        {
            var before = ContentHash.Of(deviceBefore.Get(key));
            var now = ContentHash.Of(deviceNow.Get(key));
            // Skips content the sync state already holds, for example a change that arrived from
            // another device and was only mirrored into the study.
            if (before == now || now == Applier.HeldHash(sync, key)) continue;
            // BaseHash is the device's content before the edit; other devices compare it with
            // their held hash to detect concurrent edits.
            var op = new Operation(key, deviceNow.Get(key), before, clock.Next());
            ops.Add(op);
            sync = Applier.ApplyLocal(sync, op);
        }
        return (sync, ops);
    }
}
