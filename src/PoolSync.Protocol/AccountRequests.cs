using System;
using System.Text;

namespace PoolSync.Protocol;

/// <summary>
/// Authenticated password change. Re-auth is the caller's bearer token plus the current auth
/// key.
/// </summary>
/// <remarks>
/// Secret byte fields are redacted from <c>ToString()</c>. <c>EqualityComparer</c> on byte[] is
/// reference equality.
/// </remarks>
public sealed record ChangePasswordRequest(
    byte[] CurrentAuthKey,
    byte[] Salt,
    ArgonParams Argon,
    byte[] AuthKey,
    byte[] WrappedAccountKey)
{
    /// <see cref="CurrentAuthKey"/>, <see cref="AuthKey"/>, <see cref="WrappedAccountKey"/> — redacted from <c>ToString()</c>.
    private bool PrintMembers(StringBuilder b)
    {
        // Replaces the record's generated member list, so a field added to the record stays out of
        // ToString until it is added here. Salt is not masked, but a byte[] appended as an object
        // prints only its type name, System.Byte[], not its bytes.
        b.Append("CurrentAuthKey = ").Append("***")
         .Append(", Salt = ").Append(Salt)
         .Append(", Argon = ").Append(Argon)
         .Append(", AuthKey = ").Append("***")
         .Append(", WrappedAccountKey = ").Append("***");
        // Returning true tells the record's ToString that members were written, so it adds a space
        // before the closing brace.
        return true;
    }
}

/// <summary>
/// Authenticated account deletion. Re-auth is the caller's bearer auth key.
/// </summary>
/// <remarks>
/// The byte field is redacted from <c>ToString()</c>. <c>EqualityComparer</c> on byte[] is
/// reference equality.
/// </remarks>
public sealed record DeleteAccountRequest(byte[] AuthKey)
{
    /// <see cref="AuthKey"/> — redacted from <c>ToString()</c>.
    private bool PrintMembers(StringBuilder b)
    {
        // The only field is secret, so only the mask is written.
        b.Append("AuthKey = ").Append("***");
        return true;
    }
}


/// <summary>One device row, as listed for the authenticated account.</summary>
public sealed record DeviceDto(
    Guid Id,
    string Name,
    string Platform,
    DateTimeOffset CreatedAt,
    DateTimeOffset? LastSeenAt,
    bool Current);

/// <summary>
/// Phone-side request to open a pairing session. The proof verifier is computed client-side
/// from proof_key and claim_token per <c>PairingSecret</c>.
/// </summary>
/// <remarks>
/// The byte field is redacted from <c>ToString()</c>. <c>EqualityComparer</c> on byte[] is
/// reference equality.
/// </remarks>
public sealed record CreatePairingRequest(byte[] ProofVerifier)
{
    /// <see cref="ProofVerifier"/> — redacted from <c>ToString()</c>.
    private bool PrintMembers(StringBuilder b)
    {
        // The verifier is masked like the other pairing secrets.
        b.Append("ProofVerifier = ").Append("***");
        return true;
    }
}

/// <summary>
/// Holds no byte secret, so it keeps the default generated ToString.
/// </summary>
public sealed record CreatePairingResponse(Guid PairingId, DateTimeOffset ExpiresAt);

/// <summary>
/// Laptop-side claim. Carries both secrets (proof_key to be proven, claim_token to authorize).
/// </summary>
/// <remarks>
/// Byte fields are redacted from <c>ToString()</c>.
/// </remarks>
public sealed record ClaimPairingRequest(
    byte[] ProofKey, byte[] ClaimTokenHash, DeviceInfoRequest Device)
{
    /// <see cref="ProofKey"/>, <see cref="ClaimTokenHash"/> — redacted from <c>ToString()</c>.
    private bool PrintMembers(StringBuilder b)
    {
        // Device is printed through its own ToString; nothing inside it is masked here.
        b.Append("ProofKey = ").Append("***")
         .Append(", ClaimTokenHash = ").Append("***")
         .Append(", Device = ").Append(Device);
        return true;
    }
}

/// <summary>
/// Result of polling a pairing session: <see cref="PairingStatus.Pending"/>, <see cref="PairingStatus.Approved"/>
/// (deviceName present), or <see cref="PairingStatus.Expired"/>.
/// </summary>
public sealed record PairingStatusResponse(string Status, string? DeviceName);

/// <summary>
/// Phone-side approval: <c>sealed_account_key</c> is the account_key wrapped to the laptop's
/// <c>pair_pubkey</c> per <c>PairingSecret</c>.
/// </summary>
/// <remarks>
/// The byte field is redacted from <c>ToString()</c>.
/// </remarks>
public sealed record ApprovePairingRequest(byte[] SealedAccountKey)
{
    /// <see cref="SealedAccountKey"/> — redacted from <c>ToString()</c>.
    private bool PrintMembers(StringBuilder b)
    {
        // The sealed key is masked even though it is wrapped to the laptop's key.
        b.Append("SealedAccountKey = ").Append("***");
        return true;
    }
}

/// <summary>Laptop collects the result with its claim_token, proven by proof_key.</summary>
/// <remarks>
/// Byte fields are redacted from <c>ToString()</c>.
/// </remarks>
public sealed record PairingResultRequest(byte[] ProofKey, byte[] ClaimToken)
{
    /// <see cref="ProofKey"/>, <see cref="ClaimToken"/> — redacted from <c>ToString()</c>.
    private bool PrintMembers(StringBuilder b)
    {
        // Both fields are secrets, so neither value is ever written.
        b.Append("ProofKey = ").Append("***")
         .Append(", ClaimToken = ").Append("***");
        return true;
    }
}
