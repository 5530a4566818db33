/*
 * Typed record identity; ToString yields, e.g., "Highlight:abc" from the enum name and value.
 */
namespace PoolSync.Core.Model;

public readonly record struct RecordKey(
    RecordType Type,
    string Value)
{
  public override string ToString() => $"{Type}:{Value}";
}
