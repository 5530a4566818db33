/*
 * Immutable record for one highlighted range; either token bound may be null.
 */
namespace PoolSync.Core.Model;

public sealed record BlockRangeData(
  int BlockType,
  int Identifier,
  int? StartToken,
  int? EndToken);
