using PoolSync.Client.Sync;
using PoolSync.Core.Model;
using PoolSync.Desktop.Sync;
using static PoolSync.Tests.Fixtures;

namespace PoolSync.Tests;

public class DecisionTests : TwoPcs
{
    [Fact]
    public async Task First_sync_with_different_records_on_both_sides_waits_then_merges_or_restores()
    {
        var a = await Pc.StartAsync(_server, _user, register: true, Studied());
        await a.SyncAsync();
        var mine = State(Highlight("b1"), Field("q", "só em B"));
        var b = await Pc.StartAsync(_server, _user, register: false, mine);
        await b.SyncAsync();

        Assert.Equal(new CoordinatorStatus(SyncStatusKind.FirstSyncConfirmation, LocalCount: 2, AccountCount: 5), b.Coordinator.Current.Status);
        await a.SyncAsync();
        Assert.Equal(5, a.Study.Count);
        Assert.Equal(2, b.Study.Count);

        await b.Coordinator.ConfirmFirstSyncAsync(default);
        await a.SyncAsync();
        Assert.Equal(7, a.Study.Count);
        Assert.Equal(7, b.Study.Count);

        var c = await Pc.StartAsync(_server, _user, register: false, State(Highlight("c1")));
        await c.SyncAsync();
        Assert.Equal(SyncStatusKind.FirstSyncConfirmation, c.Coordinator.Current.Status.Kind);
        c.JwLibrary.IsRunning = true;
        await c.Coordinator.RestoreFromAccountAsync(default);
        Assert.Equal(SyncStatusKind.WaitingForJwLibraryToClose, c.Coordinator.Current.Status.Kind);
        c.JwLibrary.IsRunning = false;
        await c.SyncAsync();
        Assert.Equal(a.Study.Records.Keys.ToHashSet(), c.Study.Records.Keys.ToHashSet());
        await a.SyncAsync();
        Assert.Equal(7, a.Study.Count);
    }

    [Fact]
    public async Task Mass_deletion_is_held_on_both_sides_until_confirmed()
    {
        var marks = State(Enumerable.Range(0, 6).Select(i => (StudyRecord)Highlight("h" + i)).ToArray());
        var (a, b) = await TwoPcsAsync(study: marks);
        await b.SyncAsync();
        var backups = Directory.GetFiles(a.Paths.BackupsDir).Length;

        a.Edit(StudyState.Empty);
        await a.SyncAsync();
        var held = a.Coordinator.Current.Status;
        Assert.Equal(SyncStatusKind.MassDeletionGuard, held.Kind);
        Assert.Equal(6, held.Guard!.DeletedByType[RecordType.Highlight]);
        await a.SyncAsync();
        Assert.Equal(backups + 1, Directory.GetFiles(a.Paths.BackupsDir).Length);
        await b.SyncAsync();
        Assert.Equal(6, b.Study.Count);

        await a.Coordinator.ConfirmMassDeletionAsync(default);
        await b.SyncAsync();
        Assert.Equal(SyncStatusKind.MassDeletionGuard, b.Coordinator.Current.Status.Kind);
        Assert.Equal(6, b.Study.Count);
        await b.Coordinator.ConfirmMassDeletionAsync(default);
        Assert.Equal(0, b.Study.Count);
        Assert.Equal(SyncStatusKind.Synced, b.Coordinator.Current.Status.Kind);
    }

    [Fact]
    public void The_guard_trips_on_many_deletions_an_emptied_kind_or_a_recreated_file()
    {
        var many = State(Enumerable.Range(0, 40).Select(i => (StudyRecord)Field("q" + i, "a")).ToArray());
        var fewer = State(many.Records.Values.Skip(21).ToArray());
        Assert.True(MassDeletionGuard.Evaluate(many, fewer, false).Tripped);
        Assert.False(MassDeletionGuard.Evaluate(many, State(many.Records.Values.Skip(20).ToArray()), false).Tripped);
        Assert.False(MassDeletionGuard.Evaluate(fewer, State(fewer.Records.Values.Skip(10).ToArray()), false).Tripped);

        var marks = State(Enumerable.Range(0, 5).Select(i => (StudyRecord)Highlight("h" + i)).ToArray());
        Assert.True(MassDeletionGuard.Evaluate(marks, StudyState.Empty, false).Tripped);
        Assert.False(MassDeletionGuard.Evaluate(marks.Remove(Highlight("h0").Key), StudyState.Empty, false).Tripped);

        Assert.True(MassDeletionGuard.Evaluate(marks, marks.Remove(Highlight("h0").Key), true).Tripped);
        Assert.False(MassDeletionGuard.Evaluate(marks, marks.Set(Highlight("h9")), true).Tripped);
    }

    [Fact]
    public async Task Paused_touches_neither_the_db_nor_the_server_until_resumed()
    {
        var (a, b) = await TwoPcsAsync();
        await b.SyncAsync();
        await a.Coordinator.SetPausedAsync(true, default);
        a.Edit(a.Study.Set(Highlight("h2")));
        await a.SyncAsync();
        await b.SyncAsync();

        Assert.Equal(SyncStatusKind.Paused, a.Coordinator.Current.Status.Kind);
        Assert.True(a.Settings.Load().Paused);
        Assert.Equal(5, b.Study.Count);

        await a.Coordinator.SetPausedAsync(false, default);
        await b.SyncAsync();
        Assert.False(a.Settings.Load().Paused);
        Assert.Equal(6, b.Study.Count);
    }

    /// <summary>The note edited on both PCs before either syncs: A, whose edit went up first and so lost, holds the conflict.</summary>
    private async Task<(Pc A, Pc B)> ConflictAsync()
    {
        var (a, b) = await TwoPcsAsync();
        await b.SyncAsync();
        b.Edit(b.Study.Set(Note("n1", "de B", markGuid: "h1")));
        a.Edit(a.Study.Set(Note("n1", "de A", markGuid: "h1")));
        await a.SyncAsync();
        await b.SyncAsync();
        await a.SyncAsync();
        return (a, b);
    }

    private static string NoteOn(Pc pc) => pc.Study.OfType<Note>().Single(n => n.Guid == "n1").Content;

    [Theory]
    [InlineData(ConflictChoice.KeepCurrent, "de B", 1)]
    [InlineData(ConflictChoice.KeepOther, "de A", 1)]
    [InlineData(ConflictChoice.KeepBoth, "de B", 2)]
    public async Task A_conflict_shows_both_versions_and_the_choice_reaches_the_other_pc(ConflictChoice choice, string kept, int notes)
    {
        var (a, b) = await ConflictAsync();
        Assert.Equal(new CoordinatorStatus(SyncStatusKind.Conflicts, 1), a.Coordinator.Current.Status);
        var conflict = Assert.Single(a.Coordinator.Current.Conflicts);
        Assert.Equal(("de B", "de A"), (((Note)conflict.Kept!).Content, ((Note)conflict.Discarded!).Content));

        await a.Coordinator.ResolveConflictAsync(conflict.Key, choice, default);
        await b.SyncAsync();

        Assert.Empty(a.Coordinator.Current.Conflicts);
        Assert.Equal(SyncStatusKind.Synced, a.Coordinator.Current.Status.Kind);
        Assert.Equal((kept, kept), (NoteOn(a), NoteOn(b)));
        Assert.Equal(notes, b.Study.OfType<Note>().Count());
        Assert.Contains(b.Study.OfType<Note>(), n => n.Content == (notes == 2 ? "de A" : kept));
    }

    [Fact]
    public async Task Newest_for_all_resolves_every_conflict()
    {
        var (a, b) = await ConflictAsync();
        await a.Coordinator.ResolveAllNewestAsync(default);

        Assert.Empty(a.Coordinator.Current.Conflicts);
        Assert.Equal("de B", NoteOn(a));
    }

    [Fact]
    public async Task A_new_device_shows_until_acknowledged()
    {
        var a = await Pc.StartAsync(_server, _user, register: true);
        await Pc.StartAsync(_server, _user, register: false);
        await a.SyncAsync();

        Assert.NotNull(a.Coordinator.Current.LastSyncAt);
        Assert.Equal("windows", Assert.Single(a.Coordinator.Current.NewDevices).Platform);
        a.Coordinator.AcknowledgeNewDevices();
        await a.SyncAsync();
        Assert.Empty(a.Coordinator.Current.NewDevices);
    }
}
