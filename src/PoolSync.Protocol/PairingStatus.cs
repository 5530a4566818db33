/*
 * Defines the pairing status names as const strings, which match the string-typed Status in
 * PairingResultResponse.
 */
namespace PoolSync.Protocol;

/// <summary>Pairing session lifecycle states.</summary>
public static class PairingStatus
{
    public const string Pending = "pending";
    public const string Claimed = "claimed";
    public const string Done = "done";
    public const string Rejected = "rejected";
    public const string Expired = "expired";
}
