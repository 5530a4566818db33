using System.Security.Cryptography;
using System.Text;
using PoolSync.Core.Model;

namespace PoolSync.Client.Sync;

/// <summary>
/// What the device without an account counts as a "difference": same study in the same order.
/// Independent of the device's own titles (low-level data is ignored), because the local library's titles
/// weren't stored before, and the order matters by itself (divergent annotations "shouldn't disappear
/// silently" — an account that gained events in another order is not "possibly equal").
/// </summary>
public static class DeviceState
{
    /// <summary>The record without its low-level titles — what's compared (and uploaded).</summary>
    public static StudyRecord Normalize(StudyRecord record) => record switch
    {
        Highlight h => h with { Location = Untitled(h.Location) },
        Note n => n with { Location = n.Location is null ? null : Untitled(n.Location) },
        TagAssignment t => t with { Position = 0, Location = t.Location is null ? null : Untitled(t.Location) },
        Bookmark b => b with { Location = Untitled(b.Location), PublicationLocation = Untitled(b.PublicationLocation) },
        InputField f => f with { Location = Untitled(f.Location) },
        _ => record,
    };

    /// <summary>How many records differ (contence or presence) between the two states.</summary>
    public static int CountDifferences(StudyState a, StudyState b) => DifferingKeys(a, b).Count();

    /// <summary>The keys of the records that differ between the two states (in either direction).</summary>
    public static IEnumerable<RecordKey> DifferingKeys(StudyState a, StudyState b) =>
        a.Records.Keys.Union(b.Records.Keys).Where(k => HashOf(a.Get(k)) != HashOf(b.Get(k)));

    /// <summary>The normalized record's hash (empty when there is no record) — what's uploaded to the account and what's compared against it.</summary>
    public static string NormalizedHash(StudyRecord? record) => HashOf(record) ?? "";

    /// <summary>Digest of the whole provisional state (so the park/unpark later can confirm the queue against it). Order-independent, so each device reaches the same value even if the host program changes (sort by key, hash of the <i>normalized</i> records).</summary>
    public static string Fingerprint(StudyState state)
    {
        var sb = new StringBuilder();
        // Ordinal sorting on the key's text keeps the digest independent of dictionary order and
        // of the current culture.
        foreach (var pair in state.Records.OrderBy(p => p.Key.ToString(), StringComparer.Ordinal))
            sb.Append(pair.Key).Append('=').Append(HashOf(pair.Value)).Append('\n');
        // Each line is key=hash. The result is 64 lowercase hex characters.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())));
    }

    /// <summary>
    /// Null stays null, so a record present on only one side always counts as a difference.
    /// Normalizing drops titles, and for tag assignments the position too, so neither affects the
    /// hash.
    /// </summary>
    private static string? HashOf(StudyRecord? record) => record is null ? null : ContentHash.Of(Normalize(record));

    /// <summary>
    /// Only the title is cleared; every other part of the location stays in the hash.
    /// </summary>
    private static LocationRef Untitled(LocationRef location) => location with { Title = null };
}
