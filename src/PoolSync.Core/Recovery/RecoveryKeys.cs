using System.Security.Cryptography;

namespace PoolSync.Core.Recovery;

/// <summary>Chaves derivadas da entropia da frase de recuperação: HKDF-SHA256, um label por propósito
/// (como <see cref="Crypto.PasswordKeys"/>). A chave de autenticação vai ao servidor; a de envoltório nunca sai.</summary>
public sealed record RecoveryKeys(byte[] AuthKey, byte[] WrapKey)
{
    /// <summary>
    /// Distinct info labels make the two 32-byte keys independent, so the auth key sent to the
    /// server reveals nothing of the wrap key.
    /// </summary>
    public static RecoveryKeys Derive(byte[] entropy)
        => new(HKDF.DeriveKey(HashAlgorithmName.SHA256, entropy, 32, info: "poolsync/recovery-auth/v1"u8.ToArray()),
               HKDF.DeriveKey(HashAlgorithmName.SHA256, entropy, 32, info: "poolsync/recovery-wrap/v1"u8.ToArray()));
}
