namespace PoolSync.Core.Crypto;

/// Dado associado de cada envelope: amarra o que é cifrado ao seu destino, com um label que
/// rotula o tipo de conteúdo — um pacote nunca abre como outro.
/// Os labels ficam aqui num lugar só: quem codifica e quem decodifica um envelope não pode
/// divergir — divergência vira erro de autenticação sem explicação.
internal static class AssociatedData
{
    /// Pacotes do outbox, um arquivo por mudança.
    public const string Changeset = "poolsync/changeset/v1";
    /// Imagem integral cifrada do banco do app.
    public const string Snapshot = "poolsync/snapshot/v1";
    /// Chave da conta sob a chave de pareamento (Criar).
    public const string Pairing = "poolsync/pairing/v1";
    /// Estado da pasta cifrado.
    public const string LocalState = "poolsync/local-state/v1";
    /// Chave da conta sob a chave derivada do código de recuperação.
    public const string AccountKey = "poolsync/account-key/v1";

    /// Label puro.
    public static byte[] For(string label) => System.Text.Encoding.UTF8.GetBytes(label);

    /// Label com id: label + 0x00 + id nos 16 bytes big-endian.
    public static byte[] For(string label, Guid id)
    {
        var text = System.Text.Encoding.UTF8.GetBytes(label);
        // With Snapshot's 20-byte label, the array is 20 + 1 + 16 = 37 bytes.
        var bytes = new byte[text.Length + 1 + 16];
        text.CopyTo(bytes, 0);
        // The zero byte ends the label. The constants contain none, so no label-and-id pair reads
        // as another.
        bytes[text.Length] = 0;
        // Big-endian puts the id in its textual UUID order, so any encoder and decoder agree on
        // the bytes.
        if (!id.TryWriteBytes(bytes.AsSpan(text.Length + 1), bigEndian: true, out _))
            throw new PoolSyncCryptoException("Falha ao serializar o UUID do dado associado.");
        return bytes;
    }
}
