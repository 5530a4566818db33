/*
 * A highlight study record identified by its user-mark GUID, carrying color, style, location and
 * ranges.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PoolSync.Core.Model;

public sealed record Highlight(
  string UserMarkGuid,
  int ColorIndex,
  int StyleIndex,
  int Version,
  LocationRef Location,
  IReadOnlyList<BlockRangeData> Ranges) : StudyRecord
{
  /// <summary>
  /// Not serialized; derived from UserMarkGuid on each read.
  /// </summary>
  [JsonIgnore]
  public override RecordKey Key => new(RecordType.Highlight, UserMarkGuid);
}
