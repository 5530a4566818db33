using System.Text.Json;
using System.Text.Json.Serialization;
using PoolSync.Core.Crypto;
using PoolSync.Core.Model;
using PoolSync.Protocol;

namespace PoolSync.Core.Sync;

/// An operation ready to build: UPSERT carries the full record (a snapshot
/// is never partial); DELETE carries null (a tombstone).
public sealed record Operation(
    RecordKey Key,
    StudyRecord? Record,
    string? BaseHash,
    HlcTimestamp Timestamp,
    bool ResolvesConflict = false) // user resolution of a conflict
{
    /// <summary>
    /// Derived from Record, so it is never serialized. After reading back, a null Record alone
    /// marks the tombstone.
    /// </summary>
    [JsonIgnore]
    public bool IsDelete => Record is null;
}
