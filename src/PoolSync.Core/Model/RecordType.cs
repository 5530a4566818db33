/*
 * Kinds of record that the sync model distinguishes.
 */
namespace PoolSync.Core.Model;

public enum RecordType
{
    Highlight,
    Note,
    Tag,
    TagAssignment,
    Bookmark,
    InputField
}
