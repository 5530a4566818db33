using System.IO.Compression;
using PoolSync.Core.Db;
using PoolSync.Core.Format;
using PoolSync.Core.Model;
using PoolSync.Desktop.Db;
using PoolSync.Desktop.Storage;
using PoolSync.Desktop.Sync;
using static PoolSync.Tests.Fixtures;

namespace PoolSync.Tests;

/// <summary>Two PCs on one account, through a server stand-in of their own.</summary>
public abstract class TwoPcs : IAsyncLifetime
{
    private protected Server _server = null!;
    /// <summary>
    /// A fresh account name for each test instance: "u" and the first twelve hex digits of a new
    /// Guid.
    /// </summary>
    protected readonly string _user = "u" + Guid.NewGuid().ToString("N")[..12];

    public async Task InitializeAsync() => _server = await Server.StartAsync();
    public async Task DisposeAsync() => await _server.DisposeAsync();

    private static readonly Tag Study = Tag("Estudo");

    /// <summary>A highlight, a note on it, a tag on the note and a bookmark.</summary>
    internal static StudyState Studied() => State(Highlight("h1"), Note("n1", "anotação", markGuid: "h1"), Study,
        TagOnNote(Study, "n1"), Bookmark(0, "Marcador"));

    /// <summary>PC A registers with <paramref name="study"/> and syncs; PC B logs in.</summary>
    internal async Task<(Pc A, Pc B)> TwoPcsAsync(DesktopSettings? settingsOfB = null, StudyState? study = null)
    {
        // A registers and syncs before B exists, so the server already holds the study when B logs
        // in with an empty db.
        var a = await Pc.StartAsync(_server, _user, register: true, study ?? Studied());
        await a.SyncAsync();
        return (a, await Pc.StartAsync(_server, _user, register: false, settings: settingsOfB));
    }

    internal static async Task Eventually(Func<bool> condition)
    {
        // Polls every 50 ms up to 300 times, giving a condition about 15 seconds; the closing
        // assert turns a timeout into a failure.
        for (var i = 0; i < 300 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }
}

public class DesktopSyncTests : TwoPcs
{
    [Fact]
    public async Task Records_added_on_one_pc_reach_the_other_and_edits_and_deletions_come_back()
    {
        var (a, b) = await TwoPcsAsync();
        await b.SyncAsync();

        Assert.Equal(Studied().Records.Keys.ToHashSet(), b.Study.Records.Keys.ToHashSet());
        Assert.Equal(SyncStatusKind.Synced, b.Coordinator.Current.Status.Kind);
        // The five records of Studied(): highlight, note, tag, tag on the note and bookmark.
        Assert.Equal(5, b.Coordinator.Current.RecordCount);

        // Only the key of Bookmark(0, "") is used, and it removes the bookmark titled "Marcador",
        // as the check on A shows.
        b.Edit(b.Study.Set(Note("n1", "editada em B", markGuid: "h1")).Remove(Bookmark(0, "").Key));
        await b.SyncAsync();
        await a.SyncAsync();

        Assert.Equal("editada em B", a.Study.OfType<Note>().Single().Content);
        Assert.Empty(a.Study.OfType<Bookmark>());
        // Five minus the removed bookmark; the edited note still counts once.
        Assert.Equal(4, a.Coordinator.Current.RecordCount);
    }

    [Fact]
    public async Task A_backup_of_the_db_is_made_before_it_is_written_and_the_ring_keeps_ten()
    {
        var (_, b) = await TwoPcsAsync();
        await b.SyncAsync();

        // B's first write made exactly one backup, and it holds B's db as it was before that
        // write: still empty.
        var backup = Assert.Single(Directory.GetFiles(b.Paths.BackupsDir, "*.jwlibrary"));
        var dir = TempDir();
        ZipFile.ExtractToDirectory(backup, dir);
        Assert.True(File.Exists(Path.Combine(dir, "manifest.json")));
        Assert.Equal(0, StudyReader.Read(Path.Combine(dir, "userData.db")).Count);

        var target = Path.Combine(TempDir(), "again.jwlibrary");
        // The manifest lists a markup file, "missing", that is not in the folder, so Create must
        // throw; with none listed it succeeds.
        var broken = new ExtractedBackup(dir, new JwlManifest("PoolSync Library", "", 1, 0,
            new UserDataBackupInfo("", "", "userData.db", "", 0)), Path.Combine(dir, "userData.db"), ["missing"]);
        Assert.ThrowsAny<IOException>(() => JwlBackup.Create(target, broken, broken.DatabasePath, "PC", default));
        JwlBackup.Create(target, broken with { UserMarkups = [] }, broken.DatabasePath, "PC", default);
        Assert.True(File.Exists(target));

        var ring = new BackupRing(b.Paths, TimeProvider.System);
        // Eleven saves into a ring of ten, so the oldest one must drop.
        for (var i = 0; i < 11; i++) ring.Save(b.Locator.Locate().Location!);
        Assert.Equal(10, ring.List().Count);
        // Clearing local data keeps the backups but removes the applied-state file.
        b.Paths.ClearLocalData();
        Assert.Equal(10, ring.List().Count);
        Assert.False(File.Exists(b.Paths.AppliedFile));
    }

    [Fact]
    public async Task Nothing_is_written_while_jw_library_is_open_and_the_loop_writes_once_it_closes()
    {
        var (_, b) = await TwoPcsAsync();
        b.JwLibrary.IsRunning = true;
        await b.SyncAsync();

        Assert.Equal(new CoordinatorStatus(SyncStatusKind.WaitingForJwLibraryToClose, 5), b.Coordinator.Current.Status);
        // Still zero: nothing reached B's db while JW Library ran.
        Assert.Equal(0, b.Study.Count);

        using var cts = new CancellationTokenSource();
        var loop = b.Loop.RunAsync(cts.Token);
        // Wait until the loop has seen JW Library running before closing it; otherwise the test
        // would not show that the loop waited.
        await Eventually(() => b.Coordinator.Current.Status.Kind == SyncStatusKind.WaitingForJwLibraryToClose);
        b.JwLibrary.IsRunning = false;
        await Eventually(() => b.Study.Count == 5);
        cts.Cancel();
        await loop;
    }

    [Fact]
    public async Task Ask_before_applying_waits_and_sync_now_writes_anyway()
    {
        var (_, b) = await TwoPcsAsync(new DesktopSettings(AskBeforeApplying: true));
        await b.SyncAsync();

        Assert.Equal(new CoordinatorStatus(SyncStatusKind.WaitingForConfirmation, 5), b.Coordinator.Current.Status);
        Assert.Equal(0, b.Study.Count);

        await b.Coordinator.SyncNowAsync(default);
        Assert.Equal(5, b.Study.Count);
        Assert.Equal(SyncStatusKind.Synced, b.Coordinator.Current.Status.Kind);
    }

    [Fact]
    public async Task A_swap_interrupted_half_way_is_put_back_before_the_next_read()
    {
        var (a, _) = await TwoPcsAsync();
        // As if a swap stopped after the live db was moved aside and before a new one took its
        // place.
        File.Move(a.Db, a.Db + ".poolsync-old");

        await a.SyncAsync();

        Assert.True(File.Exists(a.Db));
        Assert.False(File.Exists(a.Db + ".poolsync-old"));
        Assert.Equal(SyncStatusKind.Synced, a.Coordinator.Current.Status.Kind);
        Assert.Equal(5, a.Study.Count);
    }

    [Fact]
    public async Task The_running_loop_syncs_when_the_db_changes_and_when_the_other_pc_pushes()
    {
        var (a, b) = await TwoPcsAsync();
        using var cts = new CancellationTokenSource();
        var loops = new[] { a.Loop.RunAsync(cts.Token), b.Loop.RunAsync(cts.Token) };
        await Eventually(() => b.Study.Count == 5 && b.Coordinator.Current.Status.Kind == SyncStatusKind.Synced);

        a.Edit(a.Study.Set(Field("q1", "resposta")));

        await Eventually(() => b.Study.OfType<InputField>().Any());
        cts.Cancel();
        await Task.WhenAll(loops);
    }

    [Fact]
    public async Task A_stopped_server_is_offline_and_a_missing_jw_library_is_reported()
    {
        var (a, b) = await TwoPcsAsync();
        // Three levels above userData.db is the JW Library package folder; deleting it leaves no
        // JW Library to find.
        Directory.Delete(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(b.Db)))!, recursive: true);
        await b.SyncAsync();
        Assert.Equal(SyncStatusKind.JwLibraryNotFound, b.Coordinator.Current.Status.Kind);
        Assert.False(string.IsNullOrEmpty(b.Coordinator.Current.Status.Message));

        await _server.DisposeAsync();
        a.Edit(State(Highlight("h2")));
        await a.SyncAsync();
        Assert.Equal(SyncStatusKind.Offline, a.Coordinator.Current.Status.Kind);
        // Offline counts as a transient failure.
        Assert.True(a.Coordinator.LastCycleFailedTransiently);
        // A new server for DisposeAsync to stop.
        _server = await Server.StartAsync();
    }
}
