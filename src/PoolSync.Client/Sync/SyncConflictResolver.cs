using PoolSync.Core.Model;
using PoolSync.Core.Sync;
using PoolSync.Protocol;

namespace PoolSync.Client.Sync;

/// <summary>Choice made when resolving a sync conflict.</summary>
public enum ConflictChoice { KeepCurrent, KeepOther, KeepBoth }

/// <summary>Builds the operations that settle a <see cref="Conflict"/> the way the user chose.</summary>
public static class SyncConflictResolver
{
    /// <summary>The version kept goes out with a new stamp, marked <see cref="Operation.ResolvesConflict"/>, so every
    /// device clears the conflict. Keeping both is only for notes: the other note is kept under a new Guid.</summary>
    public static IReadOnlyList<Operation> Resolve(SyncState sync, Conflict conflict, ConflictChoice choice, HybridLogicalClock clock)
    {
        var current = sync.State.Get(conflict.Key);
        // The refusal comes before any clock.Next(), so a rejected KeepBoth uses no stamps.
        if (choice == ConflictChoice.KeepBoth && (current is not Note || conflict.Discarded is not Note))
            throw new InvalidOperationException("Only two notes can both be kept.");

        var kept = choice == ConflictChoice.KeepOther ? conflict.Discarded : current;
        // The base hash is what this device holds for the key, so the operation applies on top of
        // the current local version.
        var operations = new List<Operation>
        {
            new(conflict.Key, kept, Applier.HeldHash(sync, conflict.Key), clock.Next(), ResolvesConflict: true),
        };
        if (choice == ConflictChoice.KeepBoth)
        {
            // A fresh uppercase Guid gives the copy its own key. Its null base hash marks it as a
            // new record, and its stamp comes after the resolution's.
            var copy = (Note)conflict.Discarded! with { Guid = Guid.NewGuid().ToString().ToUpperInvariant() };
            operations.Add(new Operation(copy.Key, copy, null, clock.Next()));
        }
        return operations;
    }
}
