using PoolSync.Core.Model;

namespace PoolSync.Client.Sync;

/// <summary>The device's verdict on the guard: whether the queue should wait for explicit confirmation, how many were removed and from what kind.</summary>
public sealed record GuardVerdict(
    bool Tripped,
    int Deletions,
    IReadOnlyDictionary<RecordType, int> DeletedByType);

/// <summary>
/// The suspicion guard against mass deletion: three conditions, and breaking any one of them sets it
/// off — "file recreated" is the device's datum (whether the file went from present to absent between last time
/// and now); the other two are pure functions of the states, and live here so the device and whatever tests it
/// need to agree.
/// </summary>
public static class MassDeletionGuard
{
    /// <summary>Kinds watched by the third condition (highlights, notes, tags or studies-as-records with prior history).</summary>
    private static readonly RecordType[] WatchedTypes =
    [
        RecordType.Highlight,
        RecordType.Note,
        RecordType.Tag,
        RecordType.TagAssignment,
        RecordType.Bookmark,
    ];

    /// <summary>Evaluates <paramref name="baseState"/> (accepted baseline) against what the device sees <paramref name="now"/>: trips on more than 20 removals that are more than half of what was there, on a watched kind that had at least five records and no longer has any at all, or on a recreated file with any removal.</summary>
    public static GuardVerdict Evaluate(StudyState baseState, StudyState now, bool fileRecreated)
    {
        // Only keys from the baseline count. Records added in the current state do not offset
        // removals, and edited records are not removals.
        var removed = baseState.Records.Keys.Where(k => now.Get(k) is null).ToList();
        var byType = removed.GroupBy(k => k.Type).ToDictionary(g => g.Key, g => g.Count());
        // With 50 records in the baseline, 21 removals do not trip (42 is not over 50). With 40
        // records, they do (42 > 40 and 21 > 20).
        var count = removed.Count;

        // More than 20 removals that are more than half of what was there.
        var massDeleted = count * 2 > baseState.Count && count > 20;

        // A watched type that had at least 5 records and of which nothing remains.
        var lostWhole = WatchedTypes.Any(t =>
            baseState.Records.Keys.Count(k => k.Type == t) >= 5 &&
            !now.Records.Keys.Any(k => k.Type == t));

        // After a recreated file, even one removal trips the guard.
        return new GuardVerdict(massDeleted || lostWhole || (fileRecreated && count > 0), count, byType);
    }
}
