/*
 * Defines the record kinds that make up a study state and the keyed collection that holds them.
 * Each record derives its own RecordKey from a subset of its fields, and StudyState indexes
 * records by that key, so two records with equal key fields occupy one slot. StudyState is
 * immutable: Set and Remove return a new state and leave the original unchanged.
 */
namespace PoolSync.Core.Model;

using System;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;

/// <summary>A user note: a title + free text note, optionally tied to an anchor.</summary>
public sealed record Note(
    string Guid,
    string? UserMarkGuid,
    LocationRef Location,
    string Title,
    string Content,
    string LastModified,
    string Created,
    int BlockType,
    int? BlockIdentifier) : StudyRecord
{
    /// <summary>
    /// Only the Guid forms a note's key, so editing the title, content or anchor keeps the same
    /// identity.
    /// </summary>
    public string Guid { get; init; } = Guid;
    public string? UserMarkGuid { get; init; } = UserMarkGuid;
    public LocationRef Location { get; init; } = Location;
    public string Title { get; init; } = Title;
    public string Content { get; init; } = Content;
    public string LastModified { get; init; } = LastModified;
    public string Created { get; init; } = Created;
    public int BlockType { get; init; } = BlockType;
    public int? BlockIdentifier { get; init; } = BlockIdentifier;

    /// <summary>
    /// The key is derived, so it is left out of JSON and recomputed from the fields.
    /// </summary>
    [JsonIgnore]
    public override RecordKey Key => new(RecordType.Note, Guid);
}

/// <summary>A tag definition: a type and a name.</summary>
public sealed record Tag(int Type, string Name) : StudyRecord
{
    /// <summary>
    /// Type and Name together are the key, so renaming a tag yields a different record, not an
    /// update of the old one.
    /// </summary>
    public int Type { get; init; } = Type;
    public string Name { get; init; } = Name;

    /// <summary>The identity of a tag is its type and name.</summary>
    public static string KeyFor(int type, string name) => KeyFormat.Join(type, name);

    [JsonIgnore]
    public override RecordKey Key => new(RecordType.Tag, KeyFor(Type, Name));
}

/// <summary>A tag applied to either a note (Guid-anchored) or a location anchor.</summary>
public sealed record TagAssignment(
    string TagKey,
    string? NoteGuid,
    LocationRef Location,
    int Position) : StudyRecord
{
    public string TagKey { get; init; } = TagKey;
    public string? NoteGuid { get; init; } = NoteGuid;
    public LocationRef Location { get; init; } = Location;
    public int Position { get; init; } = Position;

    /// <summary>
    /// A note-anchored assignment keys on the escaped note Guid under an "N:" marker, otherwise on
    /// the location's canonical key under "L:", so the two kinds never share a key; Position is
    /// excluded, so reordering replaces the same record.
    /// </summary>
    [JsonIgnore]
    public override RecordKey Key =>
        new(RecordType.TagAssignment, NoteGuid != null ? $"{TagKey}|N:{KeyFormat.Escape(NoteGuid)}" : $"{TagKey}|L:{Location.Key.Canonical}");
}

/// <summary>A bookmark in a publication slot.</summary>
public sealed record Bookmark(
    LocationRef Location,
    LocationRef PublicationLocation,
    int Slot,
    string Title,
    string Snippet,
    int BlockType,
    int? BlockIdentifier) : StudyRecord
{
    public LocationRef Location { get; init; } = Location;
    public LocationRef PublicationLocation { get; init; } = PublicationLocation;
    public int Slot { get; init; } = Slot;
    public string Title { get; init; } = Title;
    public string Snippet { get; init; } = Snippet;
    public int BlockType { get; init; } = BlockType;
    public int? BlockIdentifier { get; init; } = BlockIdentifier;

    /// <summary>
    /// Identity is publication location plus slot, with the slot formatted in the invariant culture
    /// so the key does not vary with locale; Location, title and snippet can change without
    /// changing the key.
    /// </summary>
    [JsonIgnore]
    public override RecordKey Key => new(RecordType.Bookmark, $"{PublicationLocation.Key.Canonical}|{Slot.ToString(CultureInfo.InvariantCulture)}");
}

/// <summary>A user-entered field at a location.</summary>
public sealed record InputField(LocationRef Location, string TextTag, string Value) : StudyRecord
{
    public LocationRef Location { get; init; } = Location;
    public string TextTag { get; init; } = TextTag;
    public string Value { get; init; } = Value;

    /// <summary>
    /// Value is not in the key, so editing a field's text updates the same record.
    /// </summary>
    [JsonIgnore]
    public override RecordKey Key => new(RecordType.InputField, $"{Location.Key.Canonical}|{KeyFormat.Escape(TextTag)}");
}

/// <summary>
/// A whole study state: every record keyed by identity.
/// </summary>
public sealed class StudyState
{
    public ImmutableDictionary<RecordKey, StudyRecord> Records { get; }

    /// <summary>
    /// The constructor is private, so new states arise only through Empty, From, Set and Remove.
    /// </summary>
    private StudyState(ImmutableDictionary<RecordKey, StudyRecord> records) => Records = records;

    /// <summary>An empty state.</summary>
    public static StudyState Empty { get; } = new(ImmutableDictionary<RecordKey, StudyRecord>.Empty);

    public static StudyState From(System.Collections.Generic.IEnumerable<StudyRecord> records)
    {
        var builder = ImmutableDictionary.CreateBuilder<RecordKey, StudyRecord>();
        foreach (StudyRecord record in records)
        {
            // Indexer assignment lets a later record with an already-seen key overwrite the
            // earlier one, so the last duplicate wins; empty input yields an empty state.
            builder[record.Key] = record;
        }
        return new StudyState(builder.ToImmutable());
    }

    public int Count => Records.Count;

    /// <summary>
    /// A missing key gives null instead of throwing, which lets ImportClassifier compare keys
    /// present in only one of two states.
    /// </summary>
    public StudyRecord? Get(RecordKey key) => Records.GetValueOrDefault(key);

    /// <summary>Set a record, replacing any with the same key.</summary>
    public StudyState Set(StudyRecord record) => new(Records.SetItem(record.Key, record));

    public StudyState Remove(RecordKey key) => new(Records.Remove(key));

    /// <summary>
    /// Filters by runtime type; the order follows dictionary enumeration, not insertion.
    /// </summary>
    public System.Collections.Generic.IEnumerable<T> OfType<T>() where T : StudyRecord
        => Records.Values.OfType<T>();
}
