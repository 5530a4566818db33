using System.Text.Json;
using PoolSync.Core.Model;
using PoolSync.Core.Sync;

namespace PoolSync.Core.Crypto;

/// <summary>Snapshot cifrado + metadados vistos pelo servidor.</summary>
public sealed record Snapshot(Guid Id, long UpToSeq, SyncStateDto State,
    // Cliente NOVO sempre preenche com PayloadFormat.Current — se não, um cliente v2 antigo
    // substituiria snapshot v3 por v2 perdendo campos (regressão de durabilidade).
    int Format = PayloadFormat.Current);

public static class SnapshotCodec
{
    /// <summary>
    /// The envelope binds the snapshot id as associated data; the format is written as the record
    /// carries it.
    /// </summary>
    public static byte[] Seal(byte[] accountKey, Snapshot snapshot)
        => SecretBox.Seal(accountKey,
            JsonSerializer.SerializeToUtf8Bytes(snapshot, PoolSyncJson.Options),
            AssociatedData.For(AssociatedData.Snapshot, snapshot.Id));

    public static Snapshot Open(byte[] accountKey, Guid id, long upToSeq, byte[] sealedBox)
    {
        // The snapshot id is bound as associated data, like changesets.
        var bytes = SecretBox.Open(accountKey, sealedBox, AssociatedData.For(AssociatedData.Snapshot, id));
        // valida o format ANTES da desserialização tipada.
        PayloadFormat.CheckRaw(bytes);
        Snapshot? snapshot;
        try
        {
            snapshot = JsonSerializer.Deserialize<Snapshot>(bytes, PoolSyncJson.Options);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidOperationException)
        {
            // Campo desconhecido vira JsonException — pacote inválido.
            throw new PoolSyncCryptoException("Pacote inválido: snapshot malformado.");
        }
        // A null snapshot skips this check and fails on the next line.
        if (snapshot is not null) PayloadFormat.Check(snapshot.Format);
        // The id and sequence given by the server must match the encrypted ones, so a snapshot
        // cannot be presented under another position.
        if (snapshot?.State is not { } state || snapshot.Id != id || snapshot.UpToSeq != upToSeq)
            throw new PoolSyncCryptoException("Pacote inválido: snapshot não confere com o servidor.");
        // valida o snapshot também no consumidor
        state.Validate();
        // A snapshot must carry no conflicts; one that does is rejected whole.
        if (state.Conflicts.Count != 0)
            throw new PoolSyncCryptoException("Pacote inválido: snapshot com conflitos locais.");
        return snapshot;
    }
}
