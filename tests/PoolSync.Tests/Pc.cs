using PoolSync.Client.Account;
using PoolSync.Core.Db;
using PoolSync.Core.Model;
using PoolSync.Core.Net;
using PoolSync.Core.Sync;
using PoolSync.Desktop;
using PoolSync.Desktop.Account;
using PoolSync.Desktop.Db;
using PoolSync.Desktop.JwLibrary;
using PoolSync.Desktop.Storage;
using PoolSync.Desktop.Sync;

namespace PoolSync.Tests;

/// <summary>One simulated PC: its own PoolSync folder and JW Library folder, joined as AppHost joins them.</summary>
internal sealed class Pc : IDisposable
{
    public required DesktopPaths Paths { get; init; }
    public required ClientAccount Account { get; init; }
    public required JwLibraryLocator Locator { get; init; }
    public required FakeJwLibrary JwLibrary { get; init; }
    public required SyncEngine Engine { get; init; }
    public required SettingsStore Settings { get; init; }
    public required DbWatcher Watcher { get; init; }
    public required SyncCoordinator Coordinator { get; init; }
    public required SyncLoop Loop { get; init; }
    public required BirthTimes Births { get; init; }

    /// <summary>
    /// The path comes from the locator each time, and Study reads the db anew on every access, so
    /// both reflect what is on disk now.
    /// </summary>
    public string Db => Locator.ExpectedLocation()!.DbPath;
    public StudyState Study => StudyReader.Read(Db);

    /// <summary>Registers (or logs in) <paramref name="user"/> on a new PC whose JW Library holds <paramref name="study"/>.</summary>
    public static async Task<Pc> StartAsync(Server server, string user, bool register, StudyState? study = null,
        DesktopSettings? settings = null)
    {
        var root = Fixtures.TempDir();
        var paths = new DesktopPaths(Path.Combine(root, "PoolSync"));
        paths.EnsureCreated();
        var locator = new JwLibraryLocator(Path.Combine(root, "LocalAppData"));
        // The db goes where the locator looks: LocalAppData, Packages, the package folder,
        // LocalState, Userdata.
        var db = Fixtures.NewDb(Path.Combine(root, "LocalAppData", "Packages", JwLibraryLocator.PackageFolder, "LocalState", "Userdata"));
        // Only a PC given a study gets one; the others start with an empty db.
        if (study is not null) StudyWriter.Write(db, study);

        // RetryPolicy.None makes a stopped server fail at once instead of after retries.
        var account = PcAccount.Create(paths, new SocketsHttpHandler(), server.Uri, "1.0.0", Server.Argon, RetryPolicy.None);
        if (register) await account.RegisterAsync(user, "senha-forte-1", default);
        else await account.LoginAsync(user, "senha-forte-1", default);
        var engine = await account.OpenEngineAsync(default);

        var time = TimeProvider.System;
        var jw = new FakeJwLibrary();
        var store = new SettingsStore(paths.SettingsFile);
        if (settings is not null) store.Save(settings);
        var backups = new BackupRing(paths, time);
        var gateway = new JwLibraryGateway(locator, new DbReader(paths), new SafeDbWriter(paths, backups, jw), backups);
        // A short quiet time keeps the loop tests quick.
        var watcher = new DbWatcher(() => locator.Locate().Location, time, quiet: TimeSpan.FromMilliseconds(200));
        // The coordinator reaches the db through BirthTimes, which wraps the gateway shared with
        // the watcher.
        var births = new BirthTimes(new SuppressingGateway(gateway, watcher));
        var coordinator = new SyncCoordinator(engine, births, jw, store,
            new AppliedStateStore(paths.AppliedFile), time);
        var loop = new SyncLoop(coordinator, engine, account.Client, jw, watcher, time);
        return new Pc
        {
            Paths = paths, Account = account, Locator = locator, JwLibrary = jw, Engine = engine, Settings = store,
            Watcher = watcher, Coordinator = coordinator, Loop = loop, Births = births,
        };
    }

    public Task SyncAsync() => Coordinator.SyncOnceAsync(default);

    /// <summary>What the user does in JW Library: the study in its db becomes <paramref name="study"/>.</summary>
    public void Edit(StudyState study) => StudyWriter.Write(Db, study);

    public void Dispose() => Watcher.Dispose();
}

/// <summary>
/// Windows' file creation time, which the guard reads to tell a recreated db: Linux has none (.NET reports the
/// last change there), so the test PCs keep one per db, new only when the file is made anew.
/// </summary>
internal sealed class BirthTimes(IJwLibraryGateway inner) : IJwLibraryGateway
{
    /// <summary>
    /// Only Write moves Born, so a test's own Edit keeps the birth time and reads as the same file.
    /// </summary>
    public DateTime Born { get; set; } = DateTime.UtcNow;
    public JwLibraryLocateResult Locate() => inner.Locate();
    public DbSnapshot Read(JwLibraryLocation location) => inner.Read(location) with { CreatedUtc = Born };
    public DbSnapshot Write(JwLibraryLocation location, StudyState state)
        => inner.Write(location, state) with { CreatedUtc = Born = DateTime.UtcNow };
    public string Backup(JwLibraryLocation location) => inner.Backup(location);
}

/// <summary>JW Library's process, opened and closed by the test.</summary>
internal sealed class FakeJwLibrary : IJwLibraryProcess
{
    public bool IsRunning { get; set; }

    public async Task WaitForExitAsync(CancellationToken ct)
    {
        while (IsRunning) await Task.Delay(50, ct);
    }
}
