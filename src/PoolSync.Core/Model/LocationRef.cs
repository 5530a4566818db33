/*
 * Pairs a location key with a title that may be null.
 */
namespace PoolSync.Core.Model;

public sealed record LocationRef(LocationKey Key, string? Title);
