using PoolSync.Core.Model;

namespace PoolSync.Core.Sync;

/// <summary>Confere que um registro recebido do outro aparelho é mesmo um registro do estudo.
/// Pacote de um código antigo ou com defeito não pode chegar à aplicação do registro, onde
/// despejaria um erro interno na tela de sincronização.</summary>
public static class RecordValidator
{
    /// <summary>Operação e registro juntos, que é o que a aplicação aceita.</summary>
    public static void Validate(Operation op)
    {
        // Fail always throws, so each check stops validation, and the later lines never
        // dereference a null operation.
        if (op is null) Fail("operação nula");
        if (string.IsNullOrEmpty(op.Key.Value)) Fail("chave vazia");
        if (string.IsNullOrEmpty(op.Timestamp.DeviceId)) Fail("carimbo sem aparelho");
        // An operation without a record skips the record checks; only the key and timestamp are
        // required.
        if (op.Record is { } record)
        {
            Validate(record);
            // UpsertRecord troca o registro da operação por esta chave sem olhar o que veio dentro dele.
            if (record.Key != op.Key) Fail("a chave da operação não corresponde à do registro");
        }
    }

    public static void Validate(StudyRecord record)
    {
        switch (record)
        {
            case null:
                Fail("registro nulo");
                break;
            case Highlight h:
                Require(h.UserMarkGuid, "destaque sem GUID");
                Location(h.Location);
                // An empty range list passes; only a null list or a null entry is rejected.
                if (h.Ranges is null || h.Ranges.Any(r => r is null)) Fail("destaque sem trechos");
                break;
            case Note n:
                Require(n.Guid, "nota sem GUID");
                if (n.LastModified is null || n.Created is null) Fail("nota sem datas");
                if (n.Location is not null) Location(n.Location);
                break;
            case Tag t:
                if (t.Type is not (TagType.Plain or TagType.Tag)) Fail($"tag com Type {t.Type}");
                Require(t.Name, "tag sem nome");
                break;
            case TagAssignment a:
                Require(a.TagKey, "atribuição sem tag");
                // Rejects both targets set and both missing.
                if ((a.NoteGuid is null) == (a.Location is null)) Fail("atribuição precisa de exatamente um alvo");
                if (a.Location is not null) Location(a.Location);
                break;
            case Bookmark b:
                Location(b.Location);
                Location(b.PublicationLocation);
                // An empty title is accepted; only null fails.
                if (b.Title is null) Fail("marcador sem título");
                break;
            case InputField f:
                Location(f.Location);
                Require(f.TextTag, "campo sem identificador");
                if (f.Value is null) Fail("campo sem valor");
                break;
            default:
                Fail("tipo de registro desconhecido");
                break;
        }
    }

    private static void Location(LocationRef? location)
    {
        // Covers both a missing location and a location whose Key is null.
        if (location?.Key is null) Fail("Location ausente");
    }

    private static void Require(string? value, string message)
    {
        if (string.IsNullOrEmpty(value)) Fail(message);
    }

    /// <summary>
    /// Every rejection surfaces as this one exception type, e.g. "Pacote inválido: chave vazia."
    /// </summary>
    private static void Fail(string reason) =>
        throw new PoolSyncCryptoException("Pacote inválido: " + reason + ".");
}
