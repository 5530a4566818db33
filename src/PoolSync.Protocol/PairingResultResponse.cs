/*
 * Keeps the sealed account key out of the record's generated ToString by overriding PrintMembers.
 */
using System.Text;

namespace PoolSync.Protocol;

public sealed record PairingResultResponse(string Status, Session? Session, byte[]? SealedAccountKey)
{
    private bool PrintMembers(StringBuilder builder)
    {
        // A null key prints empty, so a missing key still shows.
        builder.Append("Status = ").Append(Status)
            .Append(", Session = ").Append(Session)
            .Append(", SealedAccountKey = ").Append(SealedAccountKey is null ? "" : Redacted.Mask);
        return true;
    }
}
