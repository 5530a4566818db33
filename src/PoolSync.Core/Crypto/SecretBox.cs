/*
 * Seals and opens authenticated XChaCha20-Poly1305 envelopes made of a version byte, a 24-byte
 * nonce and the ciphertext with its tag. Both directions check that the key is 32 bytes and import
 * it as a disposable NSec Key for that one call. Open checks the length and the version before
 * decrypting. It reports every authentication failure through one exception message, so a wrong
 * key and altered bytes look the same to the caller.
 */
using System.Security.Cryptography;
using NSec.Cryptography;

namespace PoolSync.Core.Crypto;

/// <summary>
/// Criptografia autenticada do PoolSync: XChaCha20-Poly1305, nonce aleatório de 24 bytes.
/// Envelope = version(1) ‖ nonce(24) ‖ ciphertext+tag. Falha de autenticação lança
/// <see cref="PoolSyncCryptoException" /> — o chamador decide se o pacote é ignorado ou rejeitado.
/// </summary>
public static class SecretBox
{
    private static readonly AeadAlgorithm Algorithm = AeadAlgorithm.XChaCha20Poly1305;

    public const byte Version = 1;
    public const int KeySize = 32;

    private static void RequireKey(ReadOnlySpan<byte> key)
    {
        if (key.Length != KeySize)
            throw new PoolSyncCryptoException("Chave com tamanho inválido.");
    }

    /// <summary>
    /// Each public Seal call draws a fresh random nonce, so sealing the same plaintext twice yields
    /// different envelopes.
    /// </summary>
    public static byte[] Seal(ReadOnlySpan<byte> key, ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> associatedData)
        => Seal(key, plaintext, associatedData, RandomNumberGenerator.GetBytes(Algorithm.NonceSize));

    /// <summary>Nonce explícito — entrada para vetores de teste; nunca reutilize nonce com a mesma chave.</summary>
    internal static byte[] Seal(ReadOnlySpan<byte> key, ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> associatedData, ReadOnlySpan<byte> nonce)
    {
        RequireKey(key);
        using var k = Key.Import(Algorithm, key, KeyBlobFormat.RawSymmetricKey);
        var ciphertext = Algorithm.Encrypt(k, nonce, associatedData, plaintext);
        // The nonce travels in clear inside the envelope, so Open needs only the key and the same
        // associated data to recover the plaintext.
        return [Version, .. nonce, .. ciphertext];
    }

    public static byte[] Open(ReadOnlySpan<byte> key, ReadOnlySpan<byte> sealedBox, ReadOnlySpan<byte> associatedData)
    {
        RequireKey(key);
        var nonceSize = Algorithm.NonceSize;
        // The minimum is 1 + 24 + 16 = 41 bytes, which is the version byte, the nonce and an empty
        // plaintext's tag; anything shorter is rejected before the key is imported.
        if (sealedBox.Length < 1 + nonceSize + Algorithm.TagSize)
            throw new PoolSyncCryptoException("Dados criptografados curtos demais.");
        if (sealedBox[0] != Version)
            throw new PoolSyncCryptoException($"Versão de formato criptográfico {sealedBox[0]} não suportada.");
        var nonce = sealedBox.Slice(1, nonceSize);
        var ciphertext = sealedBox[(1 + nonceSize)..];
        using var k = Key.Import(Algorithm, key, KeyBlobFormat.RawSymmetricKey);
        byte[]? plaintext;
        try
        {
            // Either a thrown CryptographicException or a null result ends in the single exception
            // below.
            plaintext = Algorithm.Decrypt(k, nonce, associatedData, ciphertext);
        }
        catch (CryptographicException)
        {
            plaintext = null;
        }
        return plaintext ?? throw new PoolSyncCryptoException("Falha ao descriptografar: chave errada ou dados adulterados.");
    }
}
