namespace PoolSync.Protocol;

/// <summary>Canonical masks for values that must never appear in logs or "value =" error messages.</summary>
internal static class Redacted
{
    /// <summary>
    /// One fixed mask for every secret, so logs never reveal its length.
    /// </summary>
    public const string Mask = "***";
}
