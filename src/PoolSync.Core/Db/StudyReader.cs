/*
 * Reads the study records of a SQLite database into a StudyState, opening the file read-only and
 * walking its tables in a fixed order. Locations are loaded first into an id map that the later
 * readers resolve against. Highlights and notes each return an id-to-guid map, so notes can be
 * linked to their highlight and tag assignments to their note. Every record goes into one shared
 * list, which is checked for repeated keys before the state is built, and SQLite, I/O, access,
 * invalid-operation and overflow failures are rethrown as InvalidDatabaseException.
 */
using Microsoft.Data.Sqlite;
using PoolSync.Core.Model;

namespace PoolSync.Core.Db;

/// <summary>Lê o espelho do estudo de um banco do JW Library.</summary>
public static class StudyReader
{
    /// <exception cref="InvalidDatabaseException">Banco ilegível.</exception>
    public static StudyState Read(string dbPath)
    {
        // Only the exception types listed below are translated. Any other exception leaves this
        // method unchanged.
        try
        {
            return ReadCore(dbPath);
        }
        catch (SqliteException e)
        {
            // The new message keeps only the SQLite error code, not the text of the caught
            // exception.
            throw new InvalidDatabaseException(
                $"Banco do JW Library ilegível (SQLite {e.SqliteErrorCode}).");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException or OverflowException)
        {
            throw new InvalidDatabaseException("Banco do JW Library ilegível ou inacessível.");
        }
    }

    /// <summary>
    /// Strict lookup used where a location is mandatory: highlights, bookmarks and input fields. A
    /// dangling LocationId rejects the whole database instead of skipping the row. Notes and tag
    /// assignments use lenient lookups that keep or drop the row.
    /// </summary>
    private static LocationRef LocationFor(
        Dictionary<long, LocationRef> locations, long id) =>
        locations.TryGetValue(id, out var loc)
            ? loc
            : throw new InvalidDatabaseException(
                "Um registro aponta para uma Location que não existe no banco.");

    private static StudyState ReadCore(string dbPath)
    {
        // The steps below depend on this order: locations before anything that points at them,
        // highlights before notes, notes and tags before tag assignments. The connection stays
        // open until StudyState.From returns.
        using var conn = Sql.OpenReadOnly(dbPath);
        var locations = ReadLocations(conn);
        var records = new List<StudyRecord>();
        var userMarkGuids = ReadHighlights(conn, locations, records);
        var noteGuids = ReadNotes(conn, locations, userMarkGuids, records);
        var tagKeys = ReadTags(conn, records);
        ReadTagAssignments(conn, locations, noteGuids, tagKeys, records);
        ReadBookmarks(conn, locations, records);
        ReadInputFields(conn, locations, records);
        // Runs once over the complete list, so key collisions across all tables are reported
        // together.
        EnsureUniqueKeys(records);
        return StudyState.From(records);
    }

    /// <summary>
    /// Registros que mapeiam para a mesma chave seriam descartados em silêncio,
    /// sem timestamp para desempatar. Em vez disso o banco é rejeitado, com a
    /// contagem de linhas e chaves repetidas por tipo de registro.
    /// </summary>
    private static void EnsureUniqueKeys(List<StudyRecord> records)
    {
        // Groups rows by key, keeps the keys seen more than once, then regroups those keys by
        // record type. For example, keys A (2 rows) and B (3 rows) of the same type give one entry
        // for that type with 5 rows and 2 keys.
        var duplicated = records.GroupBy(r => r.Key)
            .Where(g => g.Count() > 1)
            .GroupBy(g => g.Key.Type)
            .OrderBy(g => g.Key)
            .Select(g => $"{g.Key}: {g.Sum(k => k.Count())} linhas para {g.Count()} chave(s)")
            .ToList();
        if (duplicated.Count > 0)
            throw new InvalidDatabaseException(
                "O banco tem registros duplicados que mapeiam para a mesma chave (" +
                string.Join("; ", duplicated) + "). Nada foi descartado.");
    }

    /// <summary>
    /// The caller owns the returned reader and must dispose it.
    /// </summary>
    private static SqliteDataReader Query(SqliteConnection conn, string sql) =>
        Sql.Command(conn, null, sql).ExecuteReader();

    private static Dictionary<long, LocationRef> ReadLocations(SqliteConnection conn)
    {
        var dict = new Dictionary<long, LocationRef>();
        using var r = Query(conn,
            "SELECT LocationId, BookNumber, ChapterNumber, DocumentId, Track, IssueTagNumber, " +
            "KeySymbol, MepsLanguage, Type, Title, Specialty, Edition FROM Location");
        while (r.Read())
        {
            var key = new LocationKey(
                r.IntOrNull(1), r.IntOrNull(2), r.IntOrNull(3), r.IntOrNull(4),
                r.GetInt32(5), r.StringOrNull(6), r.IntOrNull(7), r.GetInt32(8),
                r.StringOrNull(10), r.StringOrNull(11));
            // Title (column 9) is kept outside LocationKey, so two locations that differ only in
            // title have equal keys. A repeated LocationId overwrites the earlier entry.
            dict[r.GetInt64(0)] = new LocationRef(key, r.StringOrNull(9));
        }
        return dict;
    }

    /// <returns>UserMarkId → UserMarkGuid (as notas se ligam ao realce por esse id).</returns>
    private static Dictionary<long, string> ReadHighlights(
        SqliteConnection conn,
        Dictionary<long, LocationRef> locations,
        List<StudyRecord> records)
    {
        // BlockRange rows are bucketed by UserMarkId first, so each highlight picks up its ranges
        // without another query.
        var ranges = new Dictionary<long, List<BlockRangeData>>();
        using (var r = Query(conn, "SELECT UserMarkId, BlockType, Identifier, StartToken, EndToken FROM BlockRange"))
        {
            while (r.Read())
            {
                var id = r.GetInt64(0);
                if (!ranges.TryGetValue(id, out var list)) ranges[id] = list = [];
                list.Add(new BlockRangeData(
                    r.GetInt32(1), r.GetInt32(2), r.IntOrNull(3), r.IntOrNull(4)));
            }
        }

        // UserMarkId → guid; serve para ligar anotações aos seus realces de origem.
        var userMarkGuids = new Dictionary<long, string>();
        using var u = Query(conn,
            "SELECT UserMarkId, ColorIndex, LocationId, StyleIndex, UserMarkGuid, Version FROM UserMark");
        while (u.Read())
        {
            var userMarkId = u.GetInt64(0);
            // Sorting makes the range list independent of the table's row order. A mark with no
            // BlockRange rows gets an empty list.
            var blockRanges = (ranges.GetValueOrDefault(userMarkId) ?? [])
                .OrderBy(x => x.Identifier).ThenBy(x => x.StartToken)
                .ThenBy(x => x.EndToken).ThenBy(x => x.BlockType)
                .ToList();
            var guid = u.GetString(4);
            records.Add(new Highlight(
                UserMarkGuid: guid,
                ColorIndex: u.GetInt32(1),
                StyleIndex: u.GetInt32(3),
                Version: u.GetInt32(5),
                Location: LocationFor(locations, u.GetInt64(2)),
                Ranges: blockRanges));
            // Filled only after the record is added. A highlight whose location is missing throws
            // before it can be mapped.
            userMarkGuids[userMarkId] = guid;
        }
        return userMarkGuids;
    }

    /// <returns>NoteId → NoteGuid (para ligar TagMap às anotações).</returns>
    private static Dictionary<long, string> ReadNotes(
        SqliteConnection conn,
        Dictionary<long, LocationRef> locations,
        Dictionary<long, string> userMarkGuids,
        List<StudyRecord> records)
    {
        var noteGuids = new Dictionary<long, string>();
        using var r = Query(conn,
            "SELECT NoteId, Guid, UserMarkId, LocationId, Title, Content, LastModified, Created, BlockType, BlockIdentifier FROM Note");
        while (r.Read())
        {
            // Links are optional here. A NULL UserMarkId, or one that matches no highlight, gives
            // a null guid, and the same holds for the location. Either way the note is still kept.
            var userGuid = r.IsDBNull(2) ? null : userMarkGuids.GetValueOrDefault(r.GetInt64(2));
            var loc = r.IsDBNull(3) ? null : locations.GetValueOrDefault(r.GetInt64(3));
            var noteGuid = r.GetString(1);
            records.Add(new Note(
                Guid: noteGuid,
                UserMarkGuid: userGuid,
                Location: loc,
                Title: r.StringOrNull(4),
                Content: r.StringOrNull(5),
                LastModified: r.GetString(6),
                Created: r.GetString(7),
                BlockType: r.GetInt32(8),
                BlockIdentifier: r.IntOrNull(9)));
            noteGuids[r.GetInt64(0)] = noteGuid;
        }
        return noteGuids;
    }

    /// <returns>TagId → chave da tag (para ligar TagMap às tags).</returns>
    private static Dictionary<long, string> ReadTags(SqliteConnection conn, List<StudyRecord> records)
    {
        var keys = new Dictionary<long, string>();
        // Only tag types 0 and 1 are read. TagMap rows that point at any other tag are skipped
        // later, because their TagId is missing from the returned map.
        using var r = Query(conn, "SELECT TagId, Type, Name FROM Tag WHERE Type IN (0, 1)");
        while (r.Read())
        {
            var tag = new Tag(r.GetInt32(1), r.GetString(2));
            records.Add(tag);
            // The map stores the tag's own key string, so tag assignments refer to tags by key
            // rather than by database id.
            keys[r.GetInt64(0)] = tag.Key.Value!;
        }
        return keys;
    }

    private static void ReadTagAssignments(
        SqliteConnection conn,
        Dictionary<long, LocationRef> locations,
        Dictionary<long, string> noteGuids,
        Dictionary<long, string> tagKeys,
        List<StudyRecord> records)
    {
        using var r = Query(conn,
            "SELECT TagId, NoteId, LocationId, Position FROM TagMap WHERE PlaylistItemId IS NULL");
        while (r.Read())
        {
            if (!tagKeys.TryGetValue(r.GetInt64(0), out var tagKey))
                continue; // playlists não são sincronizadas
            // A row that has a NoteId is attached to that note only. If the note id is unknown,
            // the row is dropped instead of falling back to its LocationId. Rows with neither
            // link, or with an unknown location, are also dropped without error.
            if (!r.IsDBNull(1))
            {
                if (noteGuids.TryGetValue(r.GetInt64(1), out var noteGuid))
                    records.Add(new TagAssignment(tagKey, noteGuid, null, r.GetInt32(3)));
            }
            else if (!r.IsDBNull(2) && locations.TryGetValue(r.GetInt64(2), out var loc))
            {
                records.Add(new TagAssignment(tagKey, null, loc, r.GetInt32(3)));
            }
        }
    }

    private static void ReadBookmarks(
        SqliteConnection conn,
        Dictionary<long, LocationRef> locations,
        List<StudyRecord> records)
    {
        using var r = Query(conn,
            "SELECT LocationId, PublicationLocationId, Slot, Title, Snippet, BlockType, BlockIdentifier FROM Bookmark");
        while (r.Read())
        {
            // Both location ids are mandatory. A missing one aborts the whole read.
            records.Add(new Bookmark(
                Location: LocationFor(locations, r.GetInt64(0)),
                PublicationLocation: LocationFor(locations, r.GetInt64(1)),
                Slot: r.GetInt32(2),
                Title: r.GetString(3),
                Snippet: r.StringOrNull(4),
                BlockType: r.GetInt32(5),
                BlockIdentifier: r.IntOrNull(6)));
        }
    }

    private static void ReadInputFields(
        SqliteConnection conn,
        Dictionary<long, LocationRef> locations,
        List<StudyRecord> records)
    {
        using var r = Query(conn, "SELECT LocationId, TextTag, Value FROM InputField");
        while (r.Read())
        {
            // Each InputField row needs a known location. A missing one rejects the database
            // through LocationFor.
            records.Add(new InputField(
                Location: LocationFor(locations, r.GetInt64(0)),
                TextTag: r.GetString(1),
                Value: r.GetString(2)));
        }
    }
}
