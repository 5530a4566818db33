namespace PoolSync.Protocol;

/// <summary>Metadata header conventions shared by clients and server.</summary>
public static class ApiHeaders
{
    /// <summary>
    /// Header name only; the client's version travels as its value.
    /// </summary>
    public const string ClientVersion = "PoolSync-Client-Version";
}
