-- Stand-in for the userData.db that JW Library (the host program, not part of PoolSync) creates.
-- Only the tables and columns that PoolSync reads and writes, at the schema version SchemaSupport accepts.
PRAGMA user_version = 14;

CREATE TABLE Location (
    LocationId INTEGER NOT NULL PRIMARY KEY,
    BookNumber INTEGER, ChapterNumber INTEGER, DocumentId INTEGER, Track INTEGER,
    IssueTagNumber INTEGER NOT NULL DEFAULT 0, KeySymbol TEXT, MepsLanguage INTEGER,
    Type INTEGER NOT NULL, Title TEXT, Specialty TEXT, Edition TEXT);

CREATE TABLE UserMark (
    UserMarkId INTEGER NOT NULL PRIMARY KEY, ColorIndex INTEGER NOT NULL,
    LocationId INTEGER NOT NULL REFERENCES Location(LocationId), StyleIndex INTEGER NOT NULL,
    UserMarkGuid TEXT NOT NULL, Version INTEGER NOT NULL);

CREATE TABLE BlockRange (
    BlockRangeId INTEGER NOT NULL PRIMARY KEY, BlockType INTEGER NOT NULL, Identifier INTEGER NOT NULL,
    StartToken INTEGER, EndToken INTEGER, UserMarkId INTEGER NOT NULL REFERENCES UserMark(UserMarkId));

CREATE TABLE Note (
    NoteId INTEGER NOT NULL PRIMARY KEY, Guid TEXT NOT NULL, UserMarkId INTEGER REFERENCES UserMark(UserMarkId),
    LocationId INTEGER REFERENCES Location(LocationId), Title TEXT, Content TEXT,
    LastModified TEXT NOT NULL, Created TEXT NOT NULL, BlockType INTEGER NOT NULL DEFAULT 0, BlockIdentifier INTEGER);

CREATE TABLE Tag (TagId INTEGER NOT NULL PRIMARY KEY, Type INTEGER NOT NULL, Name TEXT NOT NULL, UNIQUE (Type, Name));

CREATE TABLE PlaylistItem (PlaylistItemId INTEGER NOT NULL PRIMARY KEY, Label TEXT NOT NULL);

CREATE TABLE PlaylistItemLocationMap (
    PlaylistItemId INTEGER NOT NULL REFERENCES PlaylistItem(PlaylistItemId),
    LocationId INTEGER NOT NULL REFERENCES Location(LocationId), PRIMARY KEY (PlaylistItemId, LocationId));

CREATE TABLE TagMap (
    TagMapId INTEGER NOT NULL PRIMARY KEY, PlaylistItemId INTEGER REFERENCES PlaylistItem(PlaylistItemId),
    LocationId INTEGER REFERENCES Location(LocationId), NoteId INTEGER REFERENCES Note(NoteId),
    TagId INTEGER NOT NULL REFERENCES Tag(TagId), Position INTEGER NOT NULL, UNIQUE (TagId, Position));

CREATE TABLE Bookmark (
    BookmarkId INTEGER NOT NULL PRIMARY KEY, LocationId INTEGER NOT NULL REFERENCES Location(LocationId),
    PublicationLocationId INTEGER NOT NULL REFERENCES Location(LocationId), Slot INTEGER NOT NULL,
    Title TEXT NOT NULL, Snippet TEXT, BlockType INTEGER NOT NULL DEFAULT 0, BlockIdentifier INTEGER);

CREATE TABLE InputField (
    LocationId INTEGER NOT NULL REFERENCES Location(LocationId), TextTag TEXT NOT NULL, Value TEXT NOT NULL,
    PRIMARY KEY (LocationId, TextTag));
