using System.Security.Cryptography;

namespace PoolSync.Core.Crypto;

public static class AccountKey
{
    public const int Size = 32;

    private static readonly byte[] WrapContext = AssociatedData.For(AssociatedData.AccountKey);

    public static byte[] Generate() => RandomNumberGenerator.GetBytes(Size);

    /// Envolve a chave da conta com uma chave de envoltório — a chave de recuperação, ou a chave de
    /// pareamento do modo Criar.
    public static byte[] Wrap(byte[] wrappingKey, byte[] accountKey)
        => SecretBox.Seal(wrappingKey, accountKey, WrapContext);

    public static byte[] Unwrap(byte[] wrappingKey, byte[] wrapped)
    {
        var accountKey = SecretBox.Open(wrappingKey, wrapped, WrapContext);
        // Authentication does not fix the length, so anything other than 32 bytes is rejected
        // rather than returned as a key.
        if (accountKey.Length != Size)
            throw new PoolSyncCryptoException("Chave da conta com tamanho inválido.");

        return accountKey;
    }
}
