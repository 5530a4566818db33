/*
 * The client's view of the sync server: pushing sealed change-set blobs, paging or waiting for
 * change-sets after a sequence number, storing and fetching snapshots, and listing devices.
 */
using PoolSync.Protocol;

namespace PoolSync.Core.Net;

/// <summary>Transporte do servidor como ele é visto pelo cliente.</summary>
public interface ISyncApi
{
    Task<long> PushChangesetAsync(Guid id, byte[] blob, CancellationToken ct);
    Task<ChangesetPage> GetChangesetsAsync(long after, int limit, CancellationToken ct);
    Task<ChangesetPage> WaitChangesetsAsync(long after, CancellationToken ct);
    Task PutSnapshotAsync(SnapshotDto snapshot, CancellationToken ct);
    Task<SnapshotDto?> GetLatestSnapshotAsync(CancellationToken ct);
    Task<IReadOnlyList<DeviceDto>> GetDevicesAsync(CancellationToken ct);
}
