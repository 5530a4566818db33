using System.Security.Cryptography;
using System.Text.Json;

namespace PoolSync.Core.Model;

/// <summary>Hash de conteúdo: SHA-256 do JSON canônico de um registro, sem os títulos das âncoras.</summary>
public static class ContentHash
{
    public static string? Of(StudyRecord? record)
    {
        // Null in, null out; otherwise 64 lowercase hex characters, so equal records always give
        // equal strings.
        return record is null ? null : Convert.ToHexStringLower(SHA256.HashData(CanonicalJson(record)));
    }

    /// <summary>O registro sem títulos de âncora, serializado em UTF-8.</summary>
    public static byte[] CanonicalJson(StudyRecord record)
    {
        // Any change to PoolSyncJson.Options or to record properties changes every hash computed
        // here.
        return JsonSerializer.SerializeToUtf8Bytes(WithoutLocationTitles(record), PoolSyncJson.Options);
    }

    // O título da âncora fica de fora do hash.
    private static StudyRecord WithoutLocationTitles(StudyRecord record) => record switch
    {
        Highlight highlight => highlight with { Location = NoTitle(highlight.Location) },
        Note note => note with { Location = note.Location is null ? null : NoTitle(note.Location) },
        TagAssignment assignment => assignment with { Location = assignment.Location is null ? null : NoTitle(assignment.Location) },
        Bookmark bookmark => bookmark with { Location = NoTitle(bookmark.Location), PublicationLocation = NoTitle(bookmark.PublicationLocation) },
        InputField field => field with { Location = NoTitle(field.Location) },
        _ => record,
    };

    /// <summary>
    /// Only Title is cleared, so retitling an anchor leaves the hash unchanged while other anchor
    /// fields still count.
    /// </summary>
    private static LocationRef NoTitle(LocationRef location) => location with { Title = null };
}
