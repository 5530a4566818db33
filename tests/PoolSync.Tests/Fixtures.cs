/*
 * Builds the throwaway folders, SQLite databases and study records the tests share. Each call to
 * TempDir gives a new folder under the system temp path. NewDb fills a userData.db there by
 * running the userData.sql script found beside the test binaries. The record factories all build
 * their locations through Place, so records made with the same book and chapter land on the same
 * location.
 */
using Microsoft.Data.Sqlite;
using PoolSync.Core.Db;
using PoolSync.Core.Model;
using PoolSync.Core.Sync;

namespace PoolSync.Tests;

/// <summary>Records and databases the tests make.</summary>
internal static class Fixtures
{
    public static string TempDir()
    {
        // The "N" format gives the GUID as 32 hex digits with no hyphens, so each call gets a
        // folder of its own.
        var dir = Path.Combine(Path.GetTempPath(), "poolsync-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>A userData.db made from the JW Library schema stand-in.</summary>
    public static string NewDb(string dir)
    {
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, "userData.db");
        // With pooling off, disposing the connection really closes the file, so later code can
        // reopen, replace or delete the db.
        using var conn = new SqliteConnection($"Data Source={path};Pooling=False");
        conn.Open();
        Sql.Exec(conn, null, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "userData.sql")));
        return path;
    }

    public static void Exec(string db, string sql)
    {
        using var conn = Sql.Open(db);
        Sql.Exec(conn, null, sql);
    }

    /// <summary>
    /// Every key field except book and chapter is fixed, so two places with equal book and chapter
    /// give equal LocationKeys.
    /// </summary>
    public static LocationRef Place(int book, int chapter, string title = "Gênesis")
        => new(new LocationKey(book, chapter, null, null, 0, "nwtsty", 1, 0, null, null), title);

    public static Highlight Highlight(string guid, int color = 1, int book = 1)
        => new(guid, color, 0, 1, Place(book, 1), [new BlockRangeData(2, 3, 0, 5)]);

    public static Note Note(string guid, string content, string? markGuid = null)
        => new(guid, markGuid, Place(1, 1), "Título", content, "2026-01-01T00:00:00Z", "2026-01-01T00:00:00Z", 2, 3);

    public static Tag Tag(string name) => new(TagType.Tag, name);

    /// <summary>
    /// The assignment is built from the tag's key value and the note guid; tests change its
    /// Position with a `with` expression.
    /// </summary>
    public static TagAssignment TagOnNote(Tag tag, string noteGuid) => new(tag.Key.Value, noteGuid, null, 0);

    public static Bookmark Bookmark(int slot, string title)
        => new(Place(1, 2), Place(0, 0, "Bíblia"), slot, title, "trecho", 2, 1);

    public static InputField Field(string tag, string value) => new(Place(1, 3), tag, value);

    /// <summary>
    /// Any mix of record kinds can be passed; StudyState.From builds the state from them.
    /// </summary>
    public static StudyState State(params StudyRecord[] records) => StudyState.From(records);

    /// <summary>A clock whose wall time the test moves.</summary>
    public static HybridLogicalClock Clock(string device, long start = 1_000) => new(device, () => start);
}
