/*
 * Holds the relative endpoint paths as constants, plus helpers that build concrete paths from a
 * device or pairing id or from changeset paging values. Each helper formats with the invariant
 * culture, so numbers do not follow the current culture. Each helper also writes GUIDs in the
 * hyphenated D form.
 */
using System.Globalization;

namespace PoolSync.Protocol;

/// <summary>Relative paths for every endpoint. Shared by server and client.</summary>
public static class ApiRoutes
{
    public const string Health = "/health";
    public const string Meta = "/meta";

    public const string Prelogin = "/auth/prelogin";
    public const string Register = "/auth/register";
    public const string Login = "/auth/login";
    public const string Refresh = "/auth/refresh";
    public const string RecoverStart = "/auth/recover/start";
    public const string RecoverFinish = "/auth/recover/finish";
    public const string Password = "/auth/password";

    public const string Devices = "/devices";
    /// <summary>
    /// Route template with a guid constraint, used for route matching; Device(id) builds the
    /// matching concrete path.
    /// </summary>
    public const string DeviceTemplate = "/devices/{id:guid}";

    public const string Changesets = "/changesets";
    public const string Snapshots = "/snapshots";
    public const string LatestSnapshot = "/snapshots/latest";

    public const string Pairing = "/pairing";

    public const string Account = "/account";
    public const string AccountStorage = "/account/storage";

    public static string Device(Guid id) =>
        string.Create(CultureInfo.InvariantCulture, $"/devices/{id:D}");

    /// <summary>
    /// Builds the paged changeset query: after 42 and limit 500 give
    /// /changesets?after=42&amp;limit=500. Neither value is checked against PageLimit here.
    /// </summary>
    public static string ChangesetsAfter(long after, int limit) =>
        string.Create(CultureInfo.InvariantCulture,
            $"/changesets?after={after}&limit={limit}");

    /// <summary>
    /// Long-poll path that sends only the cursor and no limit.
    /// </summary>
    public static string ChangesetsWait(long after) =>
        string.Create(CultureInfo.InvariantCulture,
            $"/changesets/wait?after={after}");

    public static string PairingStatus(Guid id) =>
        string.Create(CultureInfo.InvariantCulture, $"/pairing/{id:D}");

    public static string PairingClaim(Guid id) =>
        string.Create(CultureInfo.InvariantCulture, $"/pairing/{id:D}/claim");

    public static string PairingApprove(Guid id) =>
        string.Create(CultureInfo.InvariantCulture, $"/pairing/{id:D}/approve");

    public static string PairingReject(Guid id) =>
        string.Create(CultureInfo.InvariantCulture, $"/pairing/{id:D}/reject");

    public static string PairingResult(Guid id) =>
        string.Create(CultureInfo.InvariantCulture, $"/pairing/{id:D}/result");
}
