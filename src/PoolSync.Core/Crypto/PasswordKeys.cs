using System.Security.Cryptography;
using System.Text;
using NSec.Cryptography;

namespace PoolSync.Core.Crypto;

/// <summary>
/// Chaves derivadas da senha-mestra nova: Argon2id → [HKDF-SHA256 por propósito].
/// A senha nunca sai do aparelho; salt e parâmetros são públicos e o servidor os recebe.
/// </summary>
public sealed record PasswordKeys(byte[] AuthKey, byte[] WrapKey)
{
    /// <summary>Argon2id 64 MiB, 3 passes, 1 thread — custo na faixa recomendada (RFC 9106).</summary>
    public static Argon2Parameters DefaultParameters { get; } = new()
    {
        DegreeOfParallelism = 1,
        MemorySize = 64 * 1024,
        NumberOfPasses = 3
    };

    /// <summary>
    /// 16-byte salt, public and sent to the server with the parameters.
    /// </summary>
    public const int SaltSize = 16;

    /// <summary>Mesma senha + mesmo salt ⇒ mesmas chaves, em qualquer aparelho e plataforma.</summary>
    public static PasswordKeys Derive(string password, ReadOnlySpan<byte> salt)
        => Derive(password, salt, DefaultParameters);

    public static PasswordKeys Derive(string password, ReadOnlySpan<byte> salt, Argon2Parameters parameters)
    {
        // A senha digitada pode ser NFD no macOS e NFC em Android/Windows; normalizar antes do
        // Argon2 evita derivar chaves diferentes para o mesmo texto visível.
        var normalized = password.Normalize(NormalizationForm.FormC);
        // MemorySize is 64 × 1024 KiB, which is 64 MiB; the output is a 32-byte master secret.
        var master = PasswordBasedKeyDerivationAlgorithm.Argon2id(parameters).DeriveBytes(normalized, salt, 32);
        try
        {
            // Separate labels mean the auth key given to the server cannot be turned into the wrap
            // key.
            var auth = HKDF.Expand(HashAlgorithmName.SHA256, master, 32, "poolsync/auth/v1"u8.ToArray());
            var wrap = HKDF.Expand(HashAlgorithmName.SHA256, master, 32, "poolsync/wrap/v1"u8.ToArray());
            return new PasswordKeys(auth, wrap);
        }
        finally
        {
            // The master is zeroed in finally, so it is wiped even if HKDF throws; the returned
            // record owns the two derived keys.
            CryptographicOperations.ZeroMemory(master);
        }
    }
}
