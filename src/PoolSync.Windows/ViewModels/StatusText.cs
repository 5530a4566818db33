using System.Globalization;
using PoolSync.Client.Sync;
using PoolSync.Core.Model;
using PoolSync.Desktop.Sync;
using PoolSync.Protocol;
using PoolSync.Core;
using PoolSync.Windows.Resources;

namespace PoolSync.Windows.ViewModels;

public static class StatusText
{
    /// <summary>
    /// PoolSync speaks Brazilian Portuguese: dates, times and digits all follow it.
    /// Bare <c>ToString()</c> calls in the ViewModels use this instead of
    /// <see cref="CultureInfo.CurrentCulture"/>, so the app looks the same on every PC
    /// and the resx (pt-BR) is never read with en-US dates.
    /// </summary>
    public static CultureInfo Culture { get; } = CultureInfo.GetCultureInfo("pt-BR");

    public static (string Title, string Detail) For(CoordinatorSnapshot snapshot)
    {
        var status = snapshot.Status;
        var title = status.Kind switch
        {
            SyncStatusKind.WaitingForJwLibraryToClose => Count("Status_WaitingForJwLibraryToClose", status.PendingChanges),
            SyncStatusKind.WaitingForConfirmation => Count("Status_WaitingForConfirmation", status.PendingChanges),
            SyncStatusKind.Conflicts => Count("Status_Conflicts", status.PendingChanges),
            SyncStatusKind.FirstSyncConfirmation => Format(Strings.Status_FirstSyncConfirmation, status.LocalCount, status.AccountCount),
            _ => Get("Status_" + status.Kind),
        };

        // These two carry their own sentence.
        // Everything else shares one fixed sentence per state.
        var detail = status.Kind is SyncStatusKind.JwLibraryNotFound or SyncStatusKind.Error
            && !string.IsNullOrWhiteSpace(status.Message)
            ? status.Message
            : Get("StatusDetail_" + status.Kind);

        return (title, detail);
    }

    /// <summary>A platform name as the user reads it. Unknown values pass through.</summary>
    public static string Platform(string platform) => platform.ToLowerInvariant() switch
    {
        "windows" => "Windows",
        "android" => "Android",
        "ios" => "iPhone",
        _ => platform,
    };

    /// <summary>
    /// The one line that says how much the guard absorbed on the last drain -
    /// on Home under the status text, and as a toast right after a sync.
    /// Types it dropped are named; ones it didn't are left out, so the number never disagrees with
    /// what was blocked (a take-over) or what was stopped (a broken upload).
    /// </summary>
    public static string GuardSummary(GuardVerdict verdict)
    {
        var named = GuardTypes
            .Where(t => (verdict?.DeletedByType.GetValueOrDefault(t.Type) ?? 0) > 0)
            .Select(t => Count(t.Key, verdict.DeletedByType[t.Type]))
            .ToList();

        if (named.Count == 0)
            return Count("Home_Guard_Deletions", verdict?.Deletions ?? 0);

        var drop = named.Count == 1
            ? named[0]
            : Format(Strings.Home_Guard_Join, string.Join(", ", named.Slice(0, named.Count - 1)), named[^1]);

        return verdict.DeletedByType.Where(p => GuardTypes.Any(t => t.Type == p.Key)).Sum(p => p.Value) == 1
            ? Format(Strings.Home_Guard_Summary_One, drop)
            : Format(Strings.Home_Guard_Summary, drop);
    }

    /// <summary>"%n device(s)" style helper.</summary>
    internal static string Count(string key, int n)
    {
        if (n == 1 && Strings.ResourceManager.GetString(key + "_One", Strings.Culture) is { } one)
            return one;
        return Format(Get(key), n);
    }

    internal static string Format(string format, params object[] args) => string.Format(Culture, format, args);

    private static string Get(string key) => Strings.ResourceManager.GetString(key, Strings.Culture) ?? key;

    /// Named, and in this order, because that enumeration is what reads like a sentence.
    /// Kind and Source carry no signal the user can act on, so they are never counted at all.
    private static readonly (RecordType Type, string Key)[] GuardTypes =
    [
        (RecordType.Highlight, "Home_Guard_Type_Highlight"),
        (RecordType.Note, "Home_Guard_Type_Note"),
        (RecordType.Tag, "Home_Guard_Type_Tag"),
        (RecordType.Bookmark, "Home_Guard_Type_Bookmark"),
        (RecordType.InputField, "Home_Guard_Type_InputField"),
        (RecordType.TagAssignment, "Home_Guard_Type_TagAssignment"),
    ];
}
