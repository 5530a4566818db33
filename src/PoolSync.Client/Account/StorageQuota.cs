using System.Globalization;
using PoolSync.Protocol;

namespace PoolSync.Client.Account;

/// <summary>Three levels of how full the cloud storage is: the device watches this to decide what deserves a mention.</summary>
public enum StorageLevel
{
    /// <summary>Below 80%: nothing to say.</summary>
    Normal,
    /// <summary>80% or more: a mention, once per reboot.</summary>
    Warning,
    /// <summary>More than 95%: the visible banner.</summary>
    Critical,
}

/// <summary>What the server reports about the storage: the free tier with quota 0 means there's no cap to show.</summary>
public sealed record StorageUsage(long UsedBytes, long QuotaBytes)
{
    /// <summary>
    /// Mb is a double for fractional megabytes; Gb is a long so the GB threshold compares exactly
    /// in whole bytes.
    /// </summary>
    private const double Mb = 1024.0 * 1024;
    private const long Gb = 1024L * 1024 * 1024;

    /// <summary>PT-BR: a spec formats as "X of Y MB" — Brazilian comma decimal.</summary>
    public static CultureInfo Culture { get; } = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>Convenience wrapper for the response (keeps the client from depending on field names).</summary>
    public static StorageUsage From(StorageResponse response) =>
        new(response.UsedBytes, response.QuotaBytes);

    /// <summary>How much of the quota is used (0 when there's no quota — free tier).</summary>
    public double Fraction => QuotaBytes > 0
        ? Math.Clamp((double)UsedBytes / QuotaBytes, 0, 1)
        : 0;

    /// <summary>The level by the usage: over 95%, 80–95%, under 80%; without a quota it's always normal.</summary>
    public StorageLevel Level
    {
        get
        {
            // A quota of 0 or below means no cap, which also avoids dividing by zero.
            if (QuotaBytes <= 0) return StorageLevel.Normal;
            // (clamped to at least 0 so the comparisons rely only on known-valid values)
            var used = Math.Max(UsedBytes, 0);
            // Integer math keeps the boundaries exact. At 95 of 100, 9500 > 9500 is false, so
            // exactly 95% is Warning; exactly 80% is Warning too.
            if (used * 100 > QuotaBytes * 95) return StorageLevel.Critical;
            if (used * 100 < QuotaBytes * 80) return StorageLevel.Normal;
            return StorageLevel.Warning;
        }
    }

    /// <summary>The sentence substituting {0}=used and {1}=available in a message of the language (an empty message returns empty).</summary>
    public string Text(string template) =>
        string.Format(Culture, template, FormatBytes(UsedBytes), FormatBytes(QuotaBytes));

    /// <summary>"1.4 MB" / "2.1 GB" — non-negative integer bytes, PT-BR with decimal comma.</summary>
    public static string FormatBytes(long bytes)
    {
        // Zero and negative sizes both show "0 MB".
        if (bytes <= 0) return "0 MB";
        // For example, 1.5 GiB gives "1,5 GB".
        if (bytes >= Gb) return ((double)bytes / Gb).ToString("0.0", Culture) + " GB";
        var megabytes = bytes / Mb;
        // Rounding first picks the format: 9.96 MB rounds to 10.0, so it shows "10 MB", not "10,0
        // MB".
        return (Math.Round(megabytes, 1, MidpointRounding.AwayFromZero) >= 10
                ? megabytes.ToString("0", Culture)
                : megabytes.ToString("0.0", Culture)) + " MB";
    }
}
