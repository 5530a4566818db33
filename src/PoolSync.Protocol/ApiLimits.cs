namespace PoolSync.Protocol;

/// <summary>Hard limits agreed by client and server.</summary>
public static class ApiLimits
{
    /// <summary>Maximum changeset blob size in bytes (before encryption).</summary>
    public const int MaxChangesetBytes = 1 * 1024 * 1024;

    /// <summary>Maximum full snapshot size in bytes.</summary>
    public const int MaxSnapshotBytes = 64 * 1024 * 1024;

    /// <summary>Per-account storage quota (sums changesets + snapshots).</summary>
    public const long AccountQuotaBytes = 250L * 1024 * 1024;

    /// <summary>Maximum registered devices per account.</summary>
    public const int MaxDevices = 10;

    /// <summary>Maximum changesets returned in one page.</summary>
    public const int PageLimit = 500;

    /// <summary>Longest a long-poll (GET /changesets/wait) may block.</summary>
    public static readonly TimeSpan LongPollTimeout = TimeSpan.FromSeconds(30);
}
