using System.Text.Json;

namespace PoolSync.Core.Crypto;

/// <summary>Formato do payload decifrado: change-set e snapshot carregam <c>format</c> no topo.</summary>
internal static class PayloadFormat
{
    public const int Current = 1;

    /// <summary>
    /// Lê o <c>format</c> ANTES de desserializar o tipo tipado: um cliente novo (v2) pode ter
    /// enviado um campo não existente no v1 — com <c>UnmappedMemberHandling.Disallow</c> a
    /// desserialização falharia como "pacote inválido" antes da verificação de formato. Ordem
    /// correta: decifra → olha format → só então desserializa (tolerância a format
    /// desconhecido não carrega campos piores — um servidor cego não pode elevar o próprio format).
    /// </summary>
    public static void CheckRaw(byte[] json)
    {
        // A missing, non-numeric or out-of-range format leaves null and passes here; Check then
        // judges the typed value.
        int? format = null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("format", out var f)
                && f.ValueKind == JsonValueKind.Number && f.TryGetInt32(out var n))
                format = n;
        }
        catch (JsonException)
        {
            return; // malformado: deixa a desserialização tipada reportar o erro adequado.
        }
        // Only a format newer than Current throws here; older or missing values are left to Check.
        if (format is > Current)
            throw new UpdateRequiredException();
    }

    public static void Check(int format)
    {
        if (format > Current)
            throw new UpdateRequiredException();
        // Zero and negative formats are rejected as unknown.
        if (format < 1)
            throw new PoolSyncCryptoException("Pacote inválido: versão de formato desconhecida.");
    }
}
