using PoolSync.Protocol;

namespace PoolSync.Client.Account;

/// <summary>Everything that stays in the system's secure storage (DPAPI on Windows, "libsecret" on Linux): the account key never goes to the plain-text state file.</summary>
public sealed record StoredCredentials(
    string Username,
    Guid AccountId,
    Guid DeviceId,
    byte[] AccountKey,
    Session Session);

/// <summary>Where the credentials live: on desktop, one item in the OS vault; on the phone, also a local fallback file (Keystore).</summary>
public interface ICredentialVault
{
    /// <summary>What's saved, or <see langword="null"/> if they never logged in.</summary>
    StoredCredentials? Load();

    /// <summary>Overwrites what's saved (also called on each session renewal).</summary>
    void Save(StoredCredentials credentials);

    /// <summary>Removes everything: sign-out and <i>Forgotten</i> both end here.</summary>
    void Clear();
}
