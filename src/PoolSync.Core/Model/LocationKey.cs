/*
 * Identifies a publication location through ten fields, several nullable, and exposes one
 * canonical string combining all of them for use as a comparable key.
 */
using System.Text.Json.Serialization;

namespace PoolSync.Core.Model;

public sealed record LocationKey(
  int? BookNumber,
  int? ChapterNumber,
  int? DocumentId,
  int? Track,
  int IssueTagNumber,
  string KeySymbol,
  int? MepsLanguage,
  int Type,
  string Specialty,
  string Edition)
{
  /// <summary>
  /// Kept out of JSON and rebuilt from the current fields on every access.
  /// </summary>
  [JsonIgnore]
  public string Canonical => KeyFormat.Join(
    BookNumber,
    ChapterNumber,
    DocumentId,
    Track,
    IssueTagNumber,
    KeySymbol,
    MepsLanguage,
    Type,
    Specialty,
    Edition);
}
