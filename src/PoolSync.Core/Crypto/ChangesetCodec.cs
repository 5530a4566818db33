/*
 * Seals a changeset as JSON under the account key and opens it back with validation. The
 * associated data is the changeset label plus the id, so a box filed under another id fails
 * authentication. Opening decrypts, then Decode checks the raw bytes, parses them, and checks the
 * format, id, operation list and each operation.
 */
using System.Text.Json;
using PoolSync.Core.Model;
using PoolSync.Core.Sync;

namespace PoolSync.Core.Crypto;

public sealed record Changeset(Guid Id, IReadOnlyList<Operation> Operations, int Format = 1);

public static class ChangesetCodec
{
    public const string AssociatedDataLabel = AssociatedData.Changeset;

    public static byte[] Seal(byte[] accountKey, Changeset changeset)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(changeset, PoolSyncJson.Options);
        // The id bound here must match the id later passed to TryOpen or Open.
        return SecretBox.Seal(accountKey, json, AssociatedData.For(AssociatedDataLabel, changeset.Id));
    }

    /// Abre e valida um pacote: formato, id = nome do arquivo e dado de cada registro. Falha de
    /// autenticação do cifrado devolve null; conteúdo que não confere é exceção.
    public static Changeset? TryOpen(byte[] accountKey, Guid id, byte[] sealedBox)
    {
        byte[] json;
        try { json = SecretBox.Open(accountKey, sealedBox, AssociatedData.For(AssociatedDataLabel, id)); }
        catch (PoolSyncCryptoException) { return null; }
        return Decode(json, id);
    }

    public static Changeset Open(byte[] accountKey, Guid id, byte[] sealedBox)
        => Decode(SecretBox.Open(accountKey, sealedBox, AssociatedData.For(AssociatedDataLabel, id)), id);

    private static Changeset Decode(byte[] json, Guid id)
    {
        // Runs on the raw bytes before any parsing.
        PayloadFormat.CheckRaw(json);
        Changeset changeset;
        try { changeset = JsonSerializer.Deserialize<Changeset>(json, PoolSyncJson.Options)!; }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidOperationException)
        { throw new PoolSyncCryptoException("Pacote inválido: JSON malformado."); }

        // A JSON literal null deserializes to null.
        if (changeset is null)
            throw new PoolSyncCryptoException("Pacote vazio.");
        PayloadFormat.Check(changeset.Format);
        // Catches a payload whose inner id differs from the id it was sealed under.
        if (changeset.Id != id)
            throw new PoolSyncCryptoException("Id do pacote não confere.");
        // A missing operations field can leave this null.
        if (changeset.Operations is null)
            throw new PoolSyncCryptoException("Pacote inválido: sem operações.");
        foreach (var op in changeset.Operations)
            RecordValidator.Validate(op);
        return changeset;
    }
}
