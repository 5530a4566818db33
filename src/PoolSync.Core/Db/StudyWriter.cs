using Microsoft.Data.Sqlite;
using PoolSync.Core.Model;

namespace PoolSync.Core.Db;

/// <summary>
/// Replaces the synced data of one database with a StudyState and returns what was read back from
/// the file after committing.
/// </summary>
public static class StudyWriter
{
    /// Substitui TUDO que o app sincroniza no banco do app por <paramref name="state"/> —
    /// destaques, anotações, tags (Types 0/1) e associações, marcadores, campos de entrada — numa
    /// transação atômica. Tudo o que o app não sincroniza (histórico, posições de leitura,
    /// playlists, cache de conteúdo) é preservado intacto. Depois de confirmar, re-valida o banco
    /// inteiro e lê de volta o estado gravado. Devolve o estado lido de volta do banco.
    public static StudyState Write(string dbPath, StudyState state)
    {
        try { return WriteCore(dbPath, state); }
        catch (SqliteException ex)
        { throw new InvalidDatabaseException($"Não foi possível gravar o banco (SQLite {ex.SqliteErrorCode}); nada foi alterado."); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                        or InvalidOperationException or OverflowException)
        { throw new InvalidDatabaseException("Não foi possível gravar o banco; nada foi alterado."); }
    }

    private static StudyState WriteCore(string dbPath, StudyState state)
    {
        using var conn = Sql.Open(dbPath);
        // The schema check runs before BeginTransaction, so an unsupported schema throws before
        // any row is touched.
        SchemaSupport.EnsureWritable(SchemaSupport.ReadUserVersion(conn));

        // All deletes and inserts share this transaction. An exception before Commit disposes it
        // uncommitted, which rolls everything back.
        using var tx = conn.BeginTransaction();
        // Old rows are cleared first and SQLite assigns new rowids; the maps returned below
        // translate guids and keys to those ids. Tag deletion is the last statement because it
        // keeps a study tag only while some remaining TagMap row (a playlist one) uses it; run
        // earlier, it would also keep tags whose only users are about to be deleted.
        ClearSyncedTables(conn, tx);

        var locations = new LocationResolver(conn, tx);
        // Highlights must be written before notes, because notes need the new UserMarkId of their
        // highlight. Notes and tags must be written before assignments.
        var userMarkIds = WriteHighlights(conn, tx, locations, state);
        var noteIds = WriteNotes(conn, tx, locations, userMarkIds, state);
        var tagIds = WriteTags(conn, tx, state);
        WriteTagAssignments(conn, tx, locations, tagIds, noteIds, state);
        WriteBookmarks(conn, tx, locations, state);
        WriteInputFields(conn, tx, locations, state);
        // This runs after every insert so newly referenced locations survive. The IS NOT NULL
        // filters matter: a NULL inside NOT IN (...) makes the test unknown for every row, and
        // then nothing is deleted.
        DeleteUnusedLocations(conn, tx);

        tx.Commit();

        // This runs after Commit and reopens the file by path, so it checks what was actually
        // persisted.
        DbValidator.EnsureValid(dbPath);       // re-valida o banco inteiro pós-escrita
        return StudyReader.Read(dbPath);       // e aprova o que acabou de gravar (round-trip)
    }

    /// Tudo que o app sincroniza: associações fora de playlist, notas, faixas de bloco, marcas,
    /// marcadores e campos de entrada; tags de estudo (Types 0/1) só saem quando nenhuma
    /// associação restante (de playlist) as usa.
    private static void ClearSyncedTables(SqliteConnection conn, SqliteTransaction tx) => Sql.Exec(conn, tx,
        """
        DELETE FROM TagMap WHERE PlaylistItemId IS NULL;
        DELETE FROM Note;
        DELETE FROM BlockRange;
        DELETE FROM UserMark;
        DELETE FROM Bookmark;
        DELETE FROM InputField;
        DELETE FROM Tag WHERE Type IN (0, 1) AND TagId NOT IN (SELECT TagId FROM TagMap);
        """);

    private static Dictionary<string, long> WriteHighlights(SqliteConnection conn, SqliteTransaction tx,
        LocationResolver locations, StudyState state)
    {
        var ids = new Dictionary<string, long>();
        // Ordinal ordering by guid makes the insert order, and so the new rowids, the same for the
        // same state.
        foreach (var highlight in state.OfType<Highlight>().OrderBy(h => h.UserMarkGuid, StringComparer.Ordinal))
        {
            var id = Sql.Insert(conn, tx,
                "INSERT INTO UserMark(ColorIndex, LocationId, StyleIndex, UserMarkGuid, Version) " +
                "VALUES($c, $l, $s, $g, $v)",
                ("$c", highlight.ColorIndex), ("$l", locations.Resolve(highlight.Location)),
                ("$s", highlight.StyleIndex), ("$g", highlight.UserMarkGuid), ("$v", highlight.Version));

            foreach (var range in highlight.Ranges)
            {
                Sql.Exec(conn, tx,
                    "INSERT INTO BlockRange(BlockType, Identifier, StartToken, EndToken, UserMarkId) " +
                    "VALUES($bt, $id, $st, $et, $um)",
                    ("$bt", range.BlockType), ("$id", range.Identifier), ("$st", range.StartToken),
                    ("$et", range.EndToken), ("$um", id));
            }

            ids[highlight.UserMarkGuid] = id;
        }

        return ids;
    }

    private static Dictionary<string, long> WriteNotes(SqliteConnection conn, SqliteTransaction tx,
        LocationResolver locations, Dictionary<string, long> userMarkIds, StudyState state)
    {
        var ids = new Dictionary<string, long>();
        foreach (var note in state.OfType<Note>().OrderBy(n => n.Guid, StringComparer.Ordinal))
        {
            // A note whose highlight is not in the state gets a NULL UserMarkId rather than
            // failing.
            long? userMarkId = note.UserMarkGuid is not null && userMarkIds.TryGetValue(note.UserMarkGuid, out var mark)
                ? mark : null;
            long? locationId = note.Location is { } noteLocation ? locations.Resolve(noteLocation) : null;
            ids[note.Guid] = Sql.Insert(conn, tx,
                "INSERT INTO Note(Guid, UserMarkId, LocationId, Title, Content, LastModified, Created, " +
                "BlockType, BlockIdentifier) " +
                "VALUES($g, $um, $l, $ti, $co, $lm, $cr, $bt, $bi)",
                ("$g", note.Guid), ("$um", userMarkId), ("$l", locationId), ("$ti", note.Title),
                ("$co", note.Content), ("$lm", note.LastModified), ("$cr", note.Created),
                ("$bt", note.BlockType), ("$bi", note.BlockIdentifier));
        }

        return ids;
    }

    /// Etiquetas existentes são reaproveitadas (nunca o TagId do arquivo); as demais são criadas.
    private static Dictionary<string, long> WriteTags(SqliteConnection conn, SqliteTransaction tx,
        StudyState state)
    {
        var ids = new Dictionary<string, long>();
        foreach (var tag in state.OfType<Tag>().OrderBy(t => t.Key.Value, StringComparer.Ordinal))
        {
            // TagType.Plain and TagType.Tag are the values 0 and 1, the same filter used by
            // ClearSyncedTables and ReadTags.
            if (tag.Type is not (TagType.Plain or TagType.Tag))
                throw new InvalidDatabaseException(
                    $"Tag com Type {tag.Type} não é uma tag de estudo (só Type 0 ou 1 são sincronizados).");
            if (string.IsNullOrEmpty(tag.Name)) throw new InvalidDatabaseException("Tag de estudo com nome vazio.");

            // One parameter array serves both the lookup and the INSERT, so both use the same Type
            // and Name.
            var parameters = new (string, object)[] { ("$t", tag.Type), ("$n", tag.Name) };
            var existing = Sql.Scalar(conn, tx, "SELECT TagId FROM Tag WHERE Type = $t AND Name = $n", parameters);
            // A study tag can survive the clear when playlist rows still use it. It is reused by
            // (Type, Name) so no second row with the same pair is inserted.
            ids[tag.Key.Value] = existing is long id
                ? id
                : Sql.Insert(conn, tx, "INSERT INTO Tag(Type, Name) VALUES($t, $n)", parameters);
        }

        return ids;
    }

    /// Associação de nota é registrada na nota; a de local, no local. Associações cuja tag ou
    /// nota não foi gravada (ou sem local) são ignoradas. "Position" continua após as posições
    /// já existentes na tag.
    private static void WriteTagAssignments(SqliteConnection conn, SqliteTransaction tx,
        LocationResolver locations, Dictionary<string, long> tagIds, Dictionary<string, long> noteIds,
        StudyState state)
    {
        foreach (var assignment in state.OfType<TagAssignment>()
                     .Where(a => tagIds.ContainsKey(a.TagKey)
                                 && (a.NoteGuid is null ? a.Location is not null : noteIds.ContainsKey(a.NoteGuid)))
                     .GroupBy(a => a.TagKey))
        {
            var tagId = tagIds[assignment.Key];
            // Numbering continues after rows left in TagMap for this tag. Example: playlist rows
            // at positions 0 to 2 make new assignments 3, 4, and so on; with no rows it starts at
            // 0. Stored Position values only set the order and are renumbered without gaps.
            var position = (long)Sql.Scalar(conn, tx,
                "SELECT COALESCE(MAX(Position) + 1, 0) FROM TagMap WHERE TagId = $t", ("$t", tagId))!;

            // Equal Position values are ordered by key, so the order is the same on every run.
            foreach (var item in assignment.OrderBy(a => a.Position).ThenBy(a => a.Key.Value, StringComparer.Ordinal))
            {
                long? noteId = item.NoteGuid is null ? null : noteIds[item.NoteGuid];
                // A note assignment stores only NoteId and a location assignment only LocationId,
                // matching how the reader tells them apart.
                long? locationId = noteId is null ? locations.Resolve(item.Location!) : null;
                Sql.Exec(conn, tx,
                    "INSERT INTO TagMap(PlaylistItemId, LocationId, NoteId, TagId, Position) " +
                    "VALUES(NULL, $l, $n, $t, $p)",
                    ("$l", locationId), ("$n", noteId), ("$t", tagId), ("$p", position++));
            }
        }
    }

    private static void WriteBookmarks(SqliteConnection conn, SqliteTransaction tx,
        LocationResolver locations, StudyState state)
    {
        // Sorted by key, so the same state always produces the same insert order.
        foreach (var bookmark in state.OfType<Bookmark>().OrderBy(b => b.Key.Value, StringComparer.Ordinal))
        {
            Sql.Exec(conn, tx,
                "INSERT INTO Bookmark(LocationId, PublicationLocationId, Slot, Title, Snippet, " +
                "BlockType, BlockIdentifier) " +
                "VALUES($l, $p, $s, $t, $sn, $bt, $bi)",
                ("$l", locations.Resolve(bookmark.Location)),
                ("$p", locations.Resolve(bookmark.PublicationLocation)),
                ("$s", bookmark.Slot), ("$t", bookmark.Title), ("$sn", bookmark.Snippet),
                ("$bt", bookmark.BlockType), ("$bi", bookmark.BlockIdentifier));
        }
    }

    private static void WriteInputFields(SqliteConnection conn, SqliteTransaction tx,
        LocationResolver locations, StudyState state)
    {
        foreach (var field in state.OfType<InputField>().OrderBy(f => f.Key.Value, StringComparer.Ordinal))
        {
            Sql.Exec(conn, tx,
                "INSERT INTO InputField(LocationId, TextTag, Value) VALUES($l, $t, $v)",
                ("$l", locations.Resolve(field.Location)), ("$t", field.TextTag), ("$v", field.Value));
        }
    }

    /// Apaga todo Location que nada mais referencia; os usados por itens de playlist
    /// (PlaylistItemLocationMap) são preservados.
    private static void DeleteUnusedLocations(SqliteConnection conn, SqliteTransaction tx) => Sql.Exec(conn, tx,
        """
        DELETE FROM Location WHERE LocationId NOT IN (
            SELECT LocationId FROM UserMark
            UNION SELECT LocationId FROM Note WHERE LocationId IS NOT NULL
            UNION SELECT LocationId FROM TagMap WHERE LocationId IS NOT NULL
            UNION SELECT LocationId FROM Bookmark
            UNION SELECT PublicationLocationId FROM Bookmark
            UNION SELECT LocationId FROM InputField
            UNION SELECT LocationId FROM PlaylistItemLocationMap)
        """);
}
