using System.Security.Cryptography;
using System.Text;

namespace PoolSync.Core.Recovery;

/// <summary>Frase de recuperação da conta: 24 palavras de uma lista BIP-39 embutida.</summary>
/// <remarks>
/// <para>32 bytes de entropia mais 1 byte de verificação (o primeiro byte do SHA-256 da entropia) formam 264 bits,
/// lidos em 24 grupos de 11 bits; cada grupo é o índice de uma palavra na lista de 2048.</para>
/// <para>O byte de verificação permite distinguir palavras reconhecidas mas fora de ordem ou trocadas de uma frase válida.</para>
/// </remarks>
public static class RecoveryPhrase
{
    public const int WordCount = 24;

    private const int EntropyBytes = 32; // 256 bits

    private const int WordBits = 11;

    /// <summary>Gera uma frase aleatória: 32 bytes de entropia + 1 byte do SHA-256 (264 bits em 24 palavras).</summary>
    public static IReadOnlyList<string> Generate(RecoveryLanguage language)
    {
        var entropy = RandomNumberGenerator.GetBytes(EntropyBytes);
        try
        {
            return FromEntropy(entropy, language);
        }
        finally
        {
            // The random bytes are erased even if FromEntropy throws.
            CryptographicOperations.ZeroMemory(entropy);
        }
    }

    internal static IReadOnlyList<string> FromEntropy(ReadOnlySpan<byte> entropy, RecoveryLanguage language)
    {
        if (entropy.Length != EntropyBytes)
            throw new ArgumentException($"A entropia precisa ter {EntropyBytes} bytes.", nameof(entropy));

        Span<byte> payload = stackalloc byte[EntropyBytes + 1]; // 32 bytes de entropia + 1 byte do SHA-256
        entropy.CopyTo(payload);
        payload[^1] = SHA256.HashData(entropy)[0];

        var list = List(language);
        var words = new string[WordCount];
        for (var i = 0; i < WordCount; i++)
            words[i] = list[ReadBits(payload, i * WordBits)];
        return words;
    }

    /// <summary>
    /// Valida e decodifica a frase. Lança <see cref="InvalidRecoveryPhraseException"/> se as palavras forem ilegíveis
    /// (contagem, palavra fora do wordlist) ou se o byte de verificação não conferir.
    /// </summary>
    public static byte[] Parse(string phrase)
    {
        var words = phrase.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(Normalize)
            .ToArray();
        if (words.Length != WordCount)
            throw new InvalidRecoveryPhraseException($"A frase precisa ter {WordCount} palavras (foram encontradas {words.Length}).");

        // A lista é escolhida pelas próprias palavras (acento/caixa já removidos): vale qualquer dos idiomas embutidos.
        var (list, unknown) = BestList(words);
        if (unknown >= 0)
            throw new InvalidRecoveryPhraseException($"A palavra {unknown + 1} (\"{words[unknown]}\") não foi reconhecida.");

        Span<byte> payload = stackalloc byte[EntropyBytes + 1]; // 32 bytes de entropia + 1 byte do SHA-256
        // WriteBits only sets bits with OR, so the buffer must start all zeros or leftover stack
        // bytes would leak into the result.
        payload.Clear();
        for (var i = 0; i < WordCount; i++)
            WriteBits(payload, i * WordBits, Array.IndexOf(list, words[i]));

        var entropy = payload[..EntropyBytes].ToArray();
        // The check byte is compared against the hash of the 32 entropy bytes only.
        if (payload[^1] != SHA256.HashData(entropy)[0])
            throw new InvalidRecoveryPhraseException("As palavras não conferem. Verifique a ordem e a grafia.");
        return entropy;
    }

    /// <summary>Escolhe a lista embutida que reconhece mais palavras da frase e o índice da primeira não reconhecida (ou -1).</summary>
    private static (string[] List, int Unknown) BestList(string[] words)
    {
        (string[], int) best = (English.Value, 0);
        int bestHits = -1;
        foreach (var list in new[] { English.Value, Portuguese.Value })
        {
            var hits = words.Count(w => Array.IndexOf(list, w) >= 0);
            // The comparison is strict, so English wins a tie. Because bestHits starts at -1, the
            // first list is taken even with zero hits.
            if (hits > bestHits)
            {
                bestHits = hits;
                // Unknown is the first word missing from the chosen list. In a phrase that mixes
                // languages, that word comes from the minority language.
                best = (list, Array.FindIndex(words, w => Array.IndexOf(list, w) < 0));
            }
        }
        return best;
    }

    private static string Normalize(string word)
    {
        // FormD splits an accented letter into a base letter plus a combining mark. Dropping the
        // marks and lowercasing turns "Ábaco" into "abaco".
        var d = word.Trim().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(d.Length);
        foreach (var c in d)
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        return sb.ToString().Normalize(NormalizationForm.FormC).ToLowerInvariant();
    }

    private static string[] List(RecoveryLanguage language) => language == RecoveryLanguage.Portuguese ? Portuguese.Value : English.Value;

    /// <summary>Lista BIP-39 embutida: um verbete por linha (UTF-8), exatamente 2048 palavras.</summary>
    private static string[] LoadList(string name)
    {
        using var stream = typeof(RecoveryPhrase).Assembly.GetManifestResourceStream($"PoolSync.Core.Recovery.Wordlists.{name}.txt")
            ?? throw new InvalidOperationException($"Lista BIP39 '{name}' não embutida.");
        using var reader = new StreamReader(stream, Encoding.UTF8);
        // TrimEntries also strips a trailing '\r', so lists with CRLF line endings load the same
        // way.
        var words = reader.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return words.Length == 2048
            ? words
            : throw new InvalidOperationException($"Lista BIP39 '{name}' com {words.Length} palavras.");
    }

    /// <summary>
    /// Bits are read most significant first, both within a byte and across bytes. Word 23 starts at
    /// bit 253 and covers bits 253..263: the last 3 bits of entropy byte 31 plus all 8 bits of the
    /// check byte.
    /// </summary>
    private static int ReadBits(ReadOnlySpan<byte> data, int start)
    {
        var v = 0;
        for (var i = 0; i < WordBits; i++)
        {
            var bit = start + i;
            // Bit 11 is in byte 1 at shift 7 - 3 = 4.
            v = (v << 1) | ((data[bit / 8] >> (7 - (bit % 8))) & 1);
        }
        return v;
    }

    private static void WriteBits(Span<byte> data, int start, int value)
    {
        for (var i = 0; i < WordBits; i++)
            if (((value >> (WordBits - 1 - i)) & 1) == 1)
            {
                var bit = start + i;
                data[bit / 8] |= (byte)(1 << (7 - (bit % 8)));
            }
    }

    // Listas carregadas uma única vez, sob demanda.
    private static readonly Lazy<string[]> English = new(() => LoadList("english"));
    private static readonly Lazy<string[]> Portuguese = new(() => LoadList("portuguese"));
}
