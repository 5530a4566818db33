/*
 * Checks the study reader and writer against real SQLite files. One test round-trips every record
 * kind. Another checks that a db holding duplicate keys or a dangling location reference is
 * refused. The last checks that a db with an unknown schema version is not written. Each test
 * creates its own db, so no rows carry over between tests.
 */
using PoolSync.Core;
using PoolSync.Core.Db;
using PoolSync.Core.Model;
using static PoolSync.Tests.Fixtures;

namespace PoolSync.Tests;

public class StudyDbTests
{
    [Fact]
    public void Every_record_type_round_trips_and_playlists_survive()
    {
        var db = NewDb(TempDir());
        // These playlist rows are not part of the StudyState; the asserts at the end require them
        // to survive the write.
        Exec(db, """
            INSERT INTO Location(LocationId, KeySymbol, IssueTagNumber, Type, Title) VALUES (900, 'sjjm', 0, 2, 'Cântico');
            INSERT INTO PlaylistItem(PlaylistItemId, Label) VALUES (1, 'Lista');
            INSERT INTO PlaylistItemLocationMap(PlaylistItemId, LocationId) VALUES (1, 900);
            INSERT INTO Tag(TagId, Type, Name) VALUES (50, 2, 'Minha lista');
            INSERT INTO TagMap(PlaylistItemId, TagId, Position) VALUES (1, 50, 0);
            """);
        var tag = Tag("Estudo");
        // The state covers a highlight, a note attached to it through markGuid, a tag placed on
        // that note at position 1 and on a location, a bookmark and an input field.
        var state = State(Highlight("h1"), Note("n1", "texto", markGuid: "h1"), tag, TagOnNote(tag, "n1") with { Position = 1 },
            new TagAssignment(tag.Key.Value, null, Place(2, 1), 0), Bookmark(0, "Marcador"), Field("q1", "resposta"));

        var written = StudyWriter.Write(db, state);
        var read = StudyReader.Read(db);

        Assert.Equal(state.Count, read.Count);
        // Records are compared as JSON serialized with the project's options, so every serialized
        // field must match after the round trip.
        foreach (var (key, record) in state.Records)
            Assert.Equal(System.Text.Json.JsonSerializer.Serialize(record, PoolSyncJson.Options), System.Text.Json.JsonSerializer.Serialize(read.Get(key), PoolSyncJson.Options));
        // The value Write returns must hold as many records as the reader finds afterwards.
        Assert.Equal(read.Count, written.Count);
        using var conn = Sql.Open(db);
        Assert.Equal(1L, Sql.Scalar(conn, null, "SELECT COUNT(*) FROM TagMap WHERE PlaylistItemId = 1 AND TagId = 50"));
        Assert.Equal(1L, Sql.Scalar(conn, null, "SELECT COUNT(*) FROM Location WHERE LocationId = 900"));
    }

    [Fact]
    public void A_duplicate_key_or_a_dangling_location_is_refused()
    {
        var duplicate = NewDb(TempDir());
        // The two Location rows match in book, chapter, issue, key symbol and type and differ only
        // by id, so both input fields tagged 'q' end up under one record key.
        Exec(duplicate, """
            INSERT INTO Location(LocationId, BookNumber, ChapterNumber, IssueTagNumber, KeySymbol, Type) VALUES (1, 1, 1, 0, 'nwt', 0), (2, 1, 1, 0, 'nwt', 0);
            INSERT INTO InputField(LocationId, TextTag, Value) VALUES (1, 'q', 'a'), (2, 'q', 'b');
            """);
        Assert.Throws<InvalidDatabaseException>(() => StudyReader.Read(duplicate));

        var dangling = NewDb(TempDir());
        // Turning foreign keys off lets the insert point at LocationId 77, which has no Location
        // row.
        Exec(dangling, "PRAGMA foreign_keys = OFF; INSERT INTO UserMark(ColorIndex, LocationId, StyleIndex, UserMarkGuid, Version) VALUES (1, 77, 0, 'g', 1)");
        Assert.Throws<InvalidDatabaseException>(() => StudyReader.Read(dangling));
    }

    [Fact]
    public void An_unknown_schema_version_is_not_written()
    {
        var db = NewDb(TempDir());
        Exec(db, "PRAGMA user_version = 99");
        Assert.Throws<UnsupportedSchemaException>(() => StudyWriter.Write(db, State(Highlight("h1"))));
        // The refused write left the db empty.
        Assert.Equal(0, StudyReader.Read(db).Count);
    }
}
