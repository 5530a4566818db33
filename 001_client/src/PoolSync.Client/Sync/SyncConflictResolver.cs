using PoolSync.Protocol;

namespace PoolSync.Client.Sync;

/// <summary>Choice made when resolving a sync conflict.</summary>
public enum ConflictChoice { KeepCurrent, KeepOther, KeepBoth }
