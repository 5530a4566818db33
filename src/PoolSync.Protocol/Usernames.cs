using System.Text;
using System.Text.RegularExpressions;

namespace PoolSync.Protocol;

/// <summary>
/// Canonical username normalization. The client and server both normalize to the same alphabet and reject
/// strings the client could not have produced.
/// </summary>
public static partial class Usernames
{
    /// <summary>3–32 chars of [a-z0-9._-].</summary>
    [GeneratedRegex(@"^[a-z0-9._-]{3,32}\z")]
    private static partial Regex Pattern();

    /// <summary>Canonical account key or <c>null</c> if the input could not have come from a PoolSync client.</summary>
    public static string? Normalize(string? username)
    {
        if (username is null) return null;
        string normalized;
        // Compose before trimming and lowercasing so composed and decomposed spellings reach one
        // key; "  Bob " becomes "bob".
        try { normalized = username.Normalize(NormalizationForm.FormC).Trim().ToLowerInvariant(); }
        catch (ArgumentException) { return null; } // Contains an unmatched surrogate and cannot become a well-formed key.
        // \z rather than $ keeps a trailing newline from matching; non-ASCII letters fail here.
        return Pattern().IsMatch(normalized) ? normalized : null;
    }
}
