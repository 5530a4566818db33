/*
 * Keeps one credential record as JSON encrypted with DPAPI for the current Windows user, mixed
 * with a fixed entropy string that decryption must match.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PoolSync.Client.Account;
using PoolSync.Protocol;

namespace PoolSync.Desktop.Storage;

/// <summary>Credenciais guardadas num arquivo protegido pelo DPAPI atrelado à conta do
/// Windows.</summary>
public sealed class CredentialStore : ICredentialVault
{
    /// <summary>
    /// Changing these bytes makes files written earlier undecryptable, and Load would then return
    /// null for them.
    /// </summary>
    private static readonly byte[] Entropy =
        Encoding.UTF8.GetBytes("poolsync-library/credentials/v1");

    private string _path;

    public CredentialStore(string path)
    {
        _path = path;
    }

    public StoredCredentials? Load()
    {
        // A missing, unreadable, undecryptable or malformed file yields null instead of throwing,
        // while any other exception propagates to the caller.
        try
        {
            var protectedBytes = File.ReadAllBytes(_path);
            var clear = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<StoredCredentials>(clear, ApiJson.Options);
        }
        catch (Exception ex) when (ex is IOException
            or CryptographicException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public void Save(StoredCredentials credentials)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var clear = JsonSerializer.SerializeToUtf8Bytes(credentials, ApiJson.Options);
        var protectedBytes = ProtectedData.Protect(clear, Entropy, DataProtectionScope.CurrentUser);
        // The encrypted bytes go to a sibling .tmp file that is then moved over the target, so a
        // failed write does not leave a half-written file at the real path.
        var tmp = _path + ".tmp";
        File.WriteAllBytes(tmp, protectedBytes);
        File.Move(tmp, _path, overwrite: true);
    }

    public void Clear()
    {
        File.Delete(_path);
    }
}
