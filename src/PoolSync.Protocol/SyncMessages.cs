/*
 * Declares the immutable records used for sync: changeset pages, snapshots, pushes and storage
 * usage.
 */
namespace PoolSync.Protocol;

/// <summary>
/// Record equality compares Blob by array reference, not by contents.
/// </summary>
public sealed record ChangesetDto(long Seq, Guid Id, Guid DeviceId, byte[] Blob);
public sealed record ChangesetPage(IReadOnlyList<ChangesetDto> Items, bool HasMore);
public sealed record SnapshotDto(Guid Id, long UpToSeq, byte[] Blob);
public sealed record PushChangesetRequest(Guid Id, byte[] Blob);
public sealed record PushChangesetResponse(long Seq);
public sealed record StorageResponse(long UsedBytes, long QuotaBytes);
