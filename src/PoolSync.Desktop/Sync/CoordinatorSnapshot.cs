namespace PoolSync.Desktop.Sync;

/// <summary>
/// One coordinator pass outcome, exposed as an immutable value for the UI to render.
///
/// Distinct from <see cref="CoordinatorStatus"/>: this carries
/// the conflicts and newly-discovered devices,
/// plus overall counts.
/// </summary>
public sealed record CoordinatorSnapshot(
    CoordinatorStatus Status,
    DateTimeOffset? LastSyncAt,
    IReadOnlyList<Core.Sync.Conflict> Conflicts,
    IReadOnlyList<PoolSync.Protocol.DeviceDto> NewDevices,
    int SkippedPackages,
    int RecordCount)
{
    /// <summary>The value held before the first pass: Syncing, nothing else yet.</summary>
    public static CoordinatorSnapshot Initial { get; } = new(
        new CoordinatorStatus(SyncStatusKind.Syncing, 0, null, 0, 0, null),
        null,
        Array.Empty<Core.Sync.Conflict>(),
        Array.Empty<PoolSync.Protocol.DeviceDto>(),
        0,
        0);
}
