using PoolSync.Core.Crypto;
using PoolSync.Protocol;
using NSec.Cryptography;
using System.Text.Json;
using PoolSync.Core.Model;
using System.Text.Json.Serialization;
namespace PoolSync.Core.Sync;

/// Encrypted local client state: outbox + cursor + logical clock. The ACCOUNT
/// KEY is the state storage key: we have no password (zero-knowledge) — the
/// key derives inside the account_key blob delivered via device approval.
public sealed record LocalState(
    string DeviceId,
    SyncStateDto Sync,
    long Cursor,              // local log position (state.seq)
    long ClockWallMs,         // HLC
    int ClockCounter,
    long LastSnapshotUpToSeq, // EventId at the time of the last snapshot, idempotency
    IReadOnlyList<OutboxItem> Outbox,
    IReadOnlyList<Guid> KnownDeviceIds,
    DateTimeOffset? LastDeviceCheck,  // when pending was queried this session; for "check now"
    // Dashboard view state: composition of each operation in the pool + everything
    // THIS device offered in the latest import/offering, for the panel view after
    // closing the app (exclusive items leave the pool and get deleted, so the dashboard
    // has to keep the view locally).
    IReadOnlyList<StudyRecord>? DeviceBase,
    IReadOnlyList<StudyRecord>? LastImport,
    IReadOnlyList<StudyRecord>? LastOffered,
    DateTimeOffset? LastOfferedAt,
    IReadOnlyList<DeviceDto> PendingNewDevices,
    long SnapshotRetryAfterSeq)
{
    /// <summary>
    /// Fresh state for a device with nothing stored yet. The cursor and HLC start at zero, the
    /// outbox and known-device list are empty, and no dashboard view is kept. LastSnapshotUpToSeq
    /// starts at -1, below the starting cursor of 0, so no snapshot counts as already taken for any
    /// position.
    /// </summary>
    public static LocalState New(string deviceId) => new(
        deviceId,
        SyncStateDto.From(SyncState.Empty, true),
        Cursor: 0,
        ClockWallMs: 0,
        ClockCounter: 0,
        LastSnapshotUpToSeq: -1,
        Outbox: Array.Empty<OutboxItem>(),
        KnownDeviceIds: Array.Empty<Guid>(),
        LastDeviceCheck: null,
        DeviceBase: null,
        LastImport: null,
        LastOffered: null,
        LastOfferedAt: null,
        PendingNewDevices: null!,
        SnapshotRetryAfterSeq: 0);

    /// UTC instant of the last import/offer.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTimeOffset? LastImportAt { get; init; }
    /// Expiration time of the latest offer.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTimeOffset? LastOfferedExpiresAt { get; init; }
}
