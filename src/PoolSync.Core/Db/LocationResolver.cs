/*
 * Resolves a location reference to a Location row id inside the caller's write transaction. It
 * caches ids by the key's canonical string, so a repeated anchor costs only one lookup. On a cache
 * miss it takes the lowest LocationId whose ten key columns all match, with IS making NULL match
 * NULL. If no row matches, it inserts a new one.
 */
using Microsoft.Data.Sqlite;
using PoolSync.Core.Model;

namespace PoolSync.Core.Db;

/// <summary>Acha o LocationId de uma âncora dentro da transação de gravação: a linha com a mesma chave,
/// ou uma nova.</summary>
public sealed class LocationResolver(SqliteConnection conn, SqliteTransaction tx)
{
    /// <summary>
    /// Filled by both lookups and inserts made on this resolver's transaction; entries are never
    /// evicted.
    /// </summary>
    private readonly Dictionary<string, long> _ids = new();

    public long Resolve(LocationRef location)
    {
        var key = location.Key;
        if (_ids.TryGetValue(key.Canonical, out var known)) return known;

        (string, object?)[] parameters =
        [
            ("$b", key.BookNumber), ("$c", key.ChapterNumber), ("$d", key.DocumentId), ("$tr", key.Track),
            ("$i", key.IssueTagNumber), ("$k", key.KeySymbol), ("$m", key.MepsLanguage), ("$ty", key.Type),
            ("$s", key.Specialty), ("$e", key.Edition),
        ];
        var existing = Sql.Scalar(conn, tx,
            "SELECT LocationId FROM Location WHERE BookNumber IS $b AND ChapterNumber IS $c AND DocumentId IS $d " +
            "AND Track IS $tr AND IssueTagNumber IS $i AND KeySymbol IS $k AND MepsLanguage IS $m AND Type IS $ty " +
            "AND Specialty IS $s AND Edition IS $e ORDER BY LocationId LIMIT 1", parameters);
        // Title only goes into a new row and plays no part in matching, so an existing row keeps
        // its own title.
        var id = existing as long? ?? Sql.Insert(conn, tx,
            "INSERT INTO Location(BookNumber, ChapterNumber, DocumentId, Track, IssueTagNumber, KeySymbol, " +
            "MepsLanguage, Type, Title, Specialty, Edition) VALUES($b, $c, $d, $tr, $i, $k, $m, $ty, $t, $s, $e)",
            [.. parameters, ("$t", location.Title)]);
        return _ids[key.Canonical] = id;
    }
}
