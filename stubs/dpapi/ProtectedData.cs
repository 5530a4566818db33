// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled only into builds that
// are not on Windows, where DPAPI does not exist; on Windows the real package is used. Like DPAPI with
// CurrentUser scope, it seals data under a key that belongs to this user: a random key kept in a file only
// the user can read, AES-GCM, the optional entropy bound as associated data.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine,
}

public static class ProtectedData
{
    private const int NonceSize = 12, TagSize = 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var sealedData = new byte[NonceSize + TagSize + userData.Length];
        using var aes = new AesGcm(UserKey(), TagSize);
        aes.Encrypt(nonce, userData, sealedData.AsSpan(NonceSize + TagSize), sealedData.AsSpan(NonceSize, TagSize), optionalEntropy);
        nonce.CopyTo(sealedData, 0);
        return sealedData;
    }

    /// <exception cref="CryptographicException">Another user's data, other entropy, or tampered bytes.</exception>
    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("Protected data too short.");
        var clear = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(UserKey(), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), clear, optionalEntropy);
        return clear;
    }

    private static byte[] UserKey()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".poolsync-dpapi");
        var file = Path.Combine(dir, "user.key");
        if (File.Exists(file)) return File.ReadAllBytes(file);
        Directory.CreateDirectory(dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var key = RandomNumberGenerator.GetBytes(32);
        var tmp = file + "." + Guid.NewGuid().ToString("N");
        File.WriteAllBytes(tmp, key);
        File.SetUnixFileMode(tmp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        try { File.Move(tmp, file); }
        catch (IOException) { File.Delete(tmp); } // another process made it first
        return File.ReadAllBytes(file);
    }
}
