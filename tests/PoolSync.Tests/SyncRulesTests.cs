/*
 * Tests the sync merge rules. Applying remote operations gives the same result in any order, and
 * repeating an operation changes nothing. A concurrent edit leaves a conflict that a later local
 * operation can resolve. Capture turns the difference between two study states into operations.
 * The Op and Apply helpers stamp each operation with a hybrid logical timestamp and fold the
 * operations into SyncState.Empty one at a time.
 */
using PoolSync.Core.Model;
using PoolSync.Core.Sync;
using static PoolSync.Tests.Fixtures;

namespace PoolSync.Tests;

public class SyncRulesTests
{
    /// <summary>
    /// The logical counter is fixed at 0, so tests vary only wall time and device; a null record is
    /// how these tests express a deletion.
    /// </summary>
    private static Operation Op(StudyRecord? record, RecordKey key, long wall, string device, string? baseHash = null,
        bool resolves = false) => new(key, record, baseHash, new HlcTimestamp(wall, 0, device), resolves);

    /// <summary>
    /// The same clock is passed to every ApplyRemote call in the fold.
    /// </summary>
    private static SyncState Apply(HybridLogicalClock clock, params Operation[] ops)
        => ops.Aggregate(SyncState.Empty, (s, op) => Applier.ApplyRemote(s, op, clock));

    [Fact]
    public void The_same_operations_in_any_order_give_the_same_state()
    {
        var key = Note("n1", "").Key;
        // The note gets writes at walls 10 and 20 and a deletion at 15 from a third device; the
        // write at 20, "second", must win in both orders, and the highlight at wall 5 sits on a
        // different key.
        Operation[] ops =
        [
            Op(Note("n1", "first"), key, 10, "a"),
            Op(Note("n1", "second"), key, 20, "b"),
            Op(null, key, 15, "c"),
            Op(Highlight("h1"), Highlight("h1").Key, 5, "a"),
        ];

        var one = Apply(Clock("x"), ops);
        // The reversed order also runs on a clock for a different device, so neither the order nor
        // the local device may change the result.
        var other = Apply(Clock("y"), ops.Reverse().ToArray());

        Assert.Equal("second", ((Note)one.State.Get(key)!).Content);
        Assert.Equal(one.State.Records.Keys.ToHashSet(), other.State.Records.Keys.ToHashSet());
        Assert.Equal(ContentHash.Of(one.State.Get(key)), ContentHash.Of(other.State.Get(key)));
    }

    [Fact]
    public void A_replayed_or_older_operation_changes_nothing()
    {
        var key = Note("n1", "").Key;
        var newest = Op(Note("n1", "new"), key, 20, "a");
        var state = Apply(Clock("x"), newest);

        // Assert.Same requires the very same state object back, both for a replay of the newest
        // operation and for a deletion at wall 10, older than 20.
        Assert.Same(state, Applier.ApplyRemote(state, newest, Clock("x")));
        Assert.Same(state, Applier.ApplyRemote(state, Op(null, key, 10, "b"), Clock("x")));
    }

    [Fact]
    public void A_concurrent_edit_leaves_a_conflict_that_a_resolution_clears()
    {
        var original = Note("n1", "original");
        var key = original.Key;
        var clock = Clock("pc-b", start: 100);
        // pc-b first receives "original" from pc-a at wall 10; Capture then sees the db change
        // from "original" to "mine" and records that as a local edit.
        var (mine, _) = LocalChanges.Capture(Apply(clock, Op(original, key, 10, "pc-a")),
            State(original), State(Note("n1", "mine")), clock);

        // pc-a's edit, at wall 200, names the hash of "original" as its base, the same version
        // pc-b edited, so the two edits are concurrent.
        var theirs = Op(Note("n1", "theirs"), key, 200, "pc-a", baseHash: ContentHash.Of(original));
        var conflicted = Applier.ApplyRemote(mine, theirs, clock);

        // The remote value becomes the current record and is kept in the conflict; the local
        // "mine" is kept as Discarded.
        var conflict = conflicted.Conflicts[key];
        Assert.Equal("theirs", ((Note)conflict.Kept!).Content);
        Assert.Equal("mine", ((Note)conflict.Discarded!).Content);
        Assert.Equal("theirs", ((Note)conflicted.State.Get(key)!).Content);

        // A later local operation marked as resolving clears the conflict and puts "mine" back.
        var resolved = Applier.ApplyLocal(conflicted, Op(Note("n1", "mine"), key, 300, "pc-b", resolves: true));
        Assert.Empty(resolved.Conflicts);
        Assert.Equal("mine", ((Note)resolved.State.Get(key)!).Content);
    }

    [Fact]
    public void Capture_turns_an_edit_an_addition_and_a_deletion_into_three_operations()
    {
        var before = State(Note("n1", "a"), Highlight("h1"));
        var now = State(Note("n1", "b"), Bookmark(0, "novo"));
        var clock = Clock("pc");
        // The sync state first learns the records of before, stamped at walls 1 and 2 by "pc", so
        // Capture has a known base for each record.
        var sync = Apply(clock, before.Records.Values.Select((r, i) => Op(r, r.Key, i + 1, "pc")).ToArray());

        var (after, ops) = LocalChanges.Capture(sync, before, now, clock);

        Assert.Equal(3, ops.Count);
        Assert.Single(ops, o => o.IsDelete && o.Key == Highlight("h1").Key);
        // The edit carries the hash of the note as it was in before as its BaseHash, which is what
        // lets another device detect a concurrent change.
        Assert.Equal(ContentHash.Of(Note("n1", "a")), ops.Single(o => o.Key.Type == RecordType.Note).BaseHash);
        Assert.Equal(now.Records.Keys.ToHashSet(), after.State.Records.Keys.ToHashSet());
    }
}
