/*
 * Base type for serializable study records: JSON carries a "$t" discriminator naming the concrete
 * subtype, and each subtype supplies its own identity key.
 */
using System.Text.Json.Serialization;

namespace PoolSync.Core.Model;

[JsonDerivedType(typeof(Highlight), "highlight")]
[JsonDerivedType(typeof(Note), "note")]
[JsonDerivedType(typeof(Tag), "tag")]
[JsonDerivedType(typeof(TagAssignment), "tagAssignment")]
[JsonDerivedType(typeof(Bookmark), "bookmark")]
[JsonDerivedType(typeof(InputField), "inputField")]
[JsonPolymorphic(TypeDiscriminatorPropertyName = "$t")]
public abstract record StudyRecord
{
  /// <summary>
  /// Excluded from JSON; each subtype must override it from its own fields.
  /// </summary>
  [JsonIgnore]
  public abstract RecordKey Key { get; }
}
