namespace PoolSync.Core.Sync;

/// <summary>
/// A version entry in another pool's manifest: the SHA-256 content hash plus its HLC stamp. The hash
/// decides "do we have these bytes?"; the stamp neutralizes tombstones and decides who's newer.
/// </summary>
public sealed record VersionInfo(
    string Hash,
    HlcTimestamp Timestamp);
