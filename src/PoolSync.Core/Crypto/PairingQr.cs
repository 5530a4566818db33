using System.Buffers.Text;

namespace PoolSync.Core.Crypto;

/// <summary>
/// Conteúdo do QR/URI de pareamento: servidor + id do pareamento + segredo de uso único.
/// Formato: poolsync://pair?s={url escapada}&amp;p={uuid}&amp;k={base64url sem padding}.
/// </summary>
public sealed record PairingQr(Uri Server, Guid PairingId, PairingSecret Secret)
{
    /// <summary>
    /// The server URL is escaped so any '&amp;' or '=' it contains cannot break the query split in
    /// Parse, and the pairing id is written in the hyphenated "D" form.
    /// </summary>
    public string ToUri()
        => $"poolsync://pair?s={Uri.EscapeDataString(Server.ToString())}&p={PairingId:D}&k={Base64Url.EncodeToString(Secret.Secret)}";

    public static PairingQr Parse(string uri)
    {
        try
        {
            var u = new Uri(uri);
            if (u.Scheme != "poolsync" || u.Host != "pair")
                throw Invalid();
            // Values are unescaped only after splitting on '&' and '=', so an escaped server URL
            // survives intact. Parts without '=' are dropped, and a repeated key makes
            // ToDictionary throw ArgumentException, which the catch turns into Invalid.
            var queryParameters = u.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split('=', 2))
                .Where(p => p.Length == 2)
                .ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1]));
            if (!queryParameters.TryGetValue("s", out var server)
                || !queryParameters.TryGetValue("p", out var id)
                || !queryParameters.TryGetValue("k", out var key))
                throw Invalid();
            if (!Uri.TryCreate(server, UriKind.Absolute, out var serverUri) || !Guid.TryParse(id, out var guid))
                throw Invalid();
            if (!(serverUri.Scheme == Uri.UriSchemeHttps || serverUri.Scheme == Uri.UriSchemeHttp && serverUri.IsLoopback))
                throw Invalid();
            // User info faz o aparelho falar com um host diferente daquele que o celular usou no pareamento.
            if (!string.IsNullOrEmpty(serverUri.UserInfo))
                throw Invalid();
            if (!string.IsNullOrEmpty(serverUri.Query) || !string.IsNullOrEmpty(serverUri.Fragment))
                throw Invalid();
            return new PairingQr(serverUri, guid, PairingSecret.FromBytes(Base64Url.DecodeFromChars(key.AsSpan())));
        }
        catch (Exception ex) when (ex is UriFormatException or FormatException or ArgumentException)
        {
            throw Invalid();
        }
    }

    private static PoolSyncCryptoException Invalid() => new("Código de pareamento inválido.");
}
