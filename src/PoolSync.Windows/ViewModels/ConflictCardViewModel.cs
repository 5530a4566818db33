using PoolSync.Core.Model;
using PoolSync.Core.Sync;
using Strings = PoolSync.Windows.Resources.Strings;

namespace PoolSync.Windows.ViewModels;

/// <summary>
/// One flagged conflict, ready to bind: what this is about, where it lives (or that its
/// parent is gone), each side's text with who wrote it and when, which side is newer,
/// and whether both can be kept.
/// </summary>
public sealed class ConflictCardViewModel
{
    private const int NotePreviewLength = 120;

    /// <param name="lookup">
    /// Finds a record by identity, for a note or tag assignment that carries no place of
    /// its own, so the card can name the place of the mark or note it is attached to.
    /// </param>
    public ConflictCardViewModel(
        Conflict conflict,
        string thisDeviceId,
        IReadOnlyDictionary<string, string> deviceNames,
        Func<RecordKey, StudyRecord?>? lookup = null)
    {
        Key = conflict.Key;
        // When the kept side is deleted (null) or has no place, the discarded side's place is used
        // instead.
        Place = PlaceOf(conflict.Kept, lookup) ?? PlaceOf(conflict.Discarded, lookup) ?? Strings.Conflicts_NoPlace;
        CurrentText = Describe(conflict.Kept);
        OtherText = Describe(conflict.Discarded);
        CurrentOrigin = OriginOf(conflict.KeptTimestamp, thisDeviceId, deviceNames);
        OtherOrigin = OriginOf(conflict.DiscardedTimestamp, thisDeviceId, deviceNames);
        CurrentWhen = WhenOf(conflict.KeptTimestamp);
        OtherWhen = WhenOf(conflict.DiscardedTimestamp);
        // A tie counts as current being newer, so exactly one of CurrentIsNewer and OtherIsNewer
        // is true.
        CurrentIsNewer = conflict.KeptTimestamp.CompareTo(conflict.DiscardedTimestamp) >= 0;
        // Both can be kept only when both sides are notes, so a deletion on either side rules it
        // out.
        CanKeepBoth = conflict.Kept is Note && conflict.Discarded is Note;
    }

    public RecordKey Key { get; }
    public string Place { get; }
    public string CurrentText { get; }
    public string OtherText { get; }
    public string CurrentOrigin { get; }
    public string OtherOrigin { get; }
    public string CurrentWhen { get; }
    public string OtherWhen { get; }
    public bool CurrentIsNewer { get; }
    public bool OtherIsNewer => !CurrentIsNewer;
    public bool CanKeepBoth { get; }

    public static string Describe(StudyRecord? record) => record switch
    {
        null => Strings.Conflicts_Deleted,
        Note note => StatusText.Format(Strings.Conflicts_Desc_Note,
            string.IsNullOrWhiteSpace(note.Title) ? Strings.Conflicts_NoTitle : note.Title,
            Preview(note.Content)),
        Highlight highlight => StatusText.Format(Strings.Conflicts_Desc_Highlight, highlight.ColorIndex),
        Bookmark bookmark => StatusText.Format(Strings.Conflicts_Desc_Bookmark, Cap(bookmark.Title)),
        InputField field => StatusText.Format(Strings.Conflicts_Desc_Field, Cap(field.Value)),
        Tag tag => StatusText.Format(Strings.Conflicts_Desc_Tag, tag.Name),
        TagAssignment => Strings.Conflicts_Desc_TagAssignment,
        _ => record.GetType().Name,
    };

    /// <summary>
    /// The text is capped before line endings are replaced, so replacing each CRLF with one space
    /// can make the preview shorter still.
    /// </summary>
    private static string Preview(string content) => Cap(content).ReplaceLineEndings(" ");

    private static string Cap(string text)
    {
        if (string.IsNullOrEmpty(text) || text.Length <= NotePreviewLength)
        {
            return text ?? "";
        }

        // A high surrogate at the cut point would leave half a surrogate pair, so the cut moves
        // back one char. For example, a 121-char text whose 120th char is a high surrogate keeps
        // 119 chars.
        var cut = char.IsHighSurrogate(text[NotePreviewLength - 1]) ? NotePreviewLength - 1 : NotePreviewLength;
        return text[..cut];
    }

    /// <summary>
    /// The place a record points at — a note's, highlight's, bookmark's, input field's or
    /// assignment's location. For a note or an assignment without a place of its own, the
    /// place of the mark or the note it attaches to.
    /// </summary>
    private static string? PlaceOf(StudyRecord? record, Func<RecordKey, StudyRecord?>? lookup, int depth = 0)
    {
        var own = record switch
        {
            Note note => note.Location?.Title,
            Highlight highlight => highlight.Location.Title,
            Bookmark bookmark => bookmark.Location.Title,
            InputField field => field.Location.Title,
            TagAssignment assignment => assignment.Location?.Title,
            _ => null,
        };
        if (!string.IsNullOrWhiteSpace(own))
        {
            return own;
        }

        // Depth limits the chain of lookups to three, enough for assignment → note → highlight,
        // and stops records that point at each other from recursing without end.
        if (lookup is null || depth > 2)
        {
            return null;
        }

        var target = record switch
        {
            Note { UserMarkGuid: { } guid } => lookup(new RecordKey(RecordType.Highlight, guid)),
            TagAssignment { NoteGuid: { } noteGuid } => lookup(new RecordKey(RecordType.Note, noteGuid)),
            _ => null,
        };
        return target is null ? null : PlaceOf(target, lookup, depth + 1);
    }

    private static string OriginOf(HlcTimestamp timestamp, string? thisDeviceId, IReadOnlyDictionary<string, string> deviceNames)
    {
        // This device matches ignoring case, but the name lookup below uses the dictionary's own
        // comparer.
        if (thisDeviceId is not null && string.Equals(timestamp.DeviceId, thisDeviceId, StringComparison.OrdinalIgnoreCase))
        {
            return Strings.Conflicts_ThisPc;
        }

        return deviceNames.TryGetValue(timestamp.DeviceId, out var name) ? name : Strings.Conflicts_OtherDevice;
    }

    private static string WhenOf(HlcTimestamp timestamp)
    {
        try
        {
            return DateTimeOffset.FromUnixTimeMilliseconds(timestamp.WallMs)
                .ToLocalTime()
                .ToString("g", StatusText.Culture);
        }
        catch (ArgumentOutOfRangeException)
        {
            return "?";
        }
    }
}
