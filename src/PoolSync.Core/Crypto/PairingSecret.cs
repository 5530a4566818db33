using System.Security.Cryptography;

namespace PoolSync.Core.Crypto;

/// <summary>Segredo de pareamento do modo Criar: as duas chaves e o verificador saem dele por HKDF.</summary>
public sealed class PairingSecret
{
    public const int Size = 32;

    /// <summary>
    /// FromBytes passes a copy, so later changes to the caller's array do not reach the secret.
    /// </summary>
    private PairingSecret(byte[] secret) => Secret = secret;

    public byte[] Secret { get; }

    /// <summary>
    /// Different HKDF labels keep the proof key and the seal key independent; neither one yields
    /// the other.
    /// </summary>
    public byte[] ProofKey
        => HKDF.Expand(HashAlgorithmName.SHA256, Secret, Size, "poolsync/pairing-proof/v1"u8.ToArray());

    public byte[] SealKey
        => HKDF.Expand(HashAlgorithmName.SHA256, Secret, Size, "poolsync/pairing-seal/v1"u8.ToArray());

    /// Hash da chave de prova: quem guarda isto confere a prova sem conhecer a chave de prova.
    public byte[] ProofVerifier => SHA256.HashData(ProofKey);

    public static PairingSecret Generate() => new(RandomNumberGenerator.GetBytes(Size));

    public static PairingSecret FromBytes(byte[] secret)
        => secret.Length == Size
            ? new PairingSecret(secret.ToArray())
            : throw new PoolSyncCryptoException("Código de pareamento inválido.");

    /// <summary>
    /// The pairing id is bound as associated data, so a sealed key opens only under the same
    /// pairing.
    /// </summary>
    public byte[] SealAccountKey(byte[] accountKey, Guid pairingId)
        => SecretBox.Seal(SealKey, accountKey, AssociatedData.For(AssociatedData.Pairing, pairingId));

    public byte[] OpenAccountKey(byte[] sealedKey, Guid pairingId)
    {
        var accountKey = SecretBox.Open(SealKey, sealedKey, AssociatedData.For(AssociatedData.Pairing, pairingId));
        // The length is checked after authentication, so a box that opens but holds a key of the
        // wrong size is still rejected.
        if (accountKey.Length != AccountKey.Size)
            throw new PoolSyncCryptoException("Chave da conta com tamanho inválido.");
        return accountKey;
    }
}
