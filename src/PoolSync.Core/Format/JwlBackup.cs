using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PoolSync.Core.Format;

/// <summary>O manifest.json de um backup .jwlibrary.</summary>
public sealed record JwlManifest(
    string Name,
    [property: JsonPropertyName("creationDate")] string CreatedUtc,
    int Version,
    int MinVersion,
    [property: JsonPropertyName("userDataBackup")] UserDataBackupInfo UserData);

/// <summary>O banco dentro do backup: data, aparelho, nome do arquivo, caminho e tamanho.</summary>
public sealed record UserDataBackupInfo(string LastModifiedDate, string DeviceName, string DatabaseName, string Path, long Size);

/// <summary>Um backup aberto numa pasta: o manifesto, o banco e os demais arquivos que vão junto.</summary>
public sealed record ExtractedBackup(string Dir, JwlManifest Manifest, string DatabasePath, IReadOnlyList<string> UserMarkups);

/// <summary>
/// Writes a backup archive whose manifest describes the database file actually packed.
/// </summary>
public static class JwlBackup
{
    /// <summary>
    /// Web defaults use camelCase names; JsonPropertyName overrides creationDate and
    /// userDataBackup.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Grava <paramref name="file"/>: um zip com o manifest.json e o banco <paramref name="dbPath"/>
    /// (mais os arquivos de <see cref="ExtractedBackup.UserMarkups"/>), datado e assinado por este aparelho.</summary>
    public static void Create(string file, ExtractedBackup extracted, string dbPath, string deviceName, DateTimeOffset now)
    {
        var userData = extracted.Manifest.UserData;
        var manifest = extracted.Manifest with
        {
            UserData = userData with
            {
                LastModifiedDate = now.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                DeviceName = deviceName,
                Size = new FileInfo(dbPath).Length,
            },
        };
        // GetFullPath ensures there is a directory part; for a bare file name, GetDirectoryName
        // would return an empty string, which CreateDirectory rejects.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
        var tmp = file + ".tmp";
        File.Delete(tmp); // o que sobrou de uma gravação interrompida: o modo Create recusa um arquivo existente
        using (var zip = ZipFile.Open(tmp, ZipArchiveMode.Create))
        {
            using (var entry = zip.CreateEntry("manifest.json").Open())
                JsonSerializer.Serialize(entry, manifest, Json);
            // The entry takes the manifest's DatabaseName, not the file name of dbPath, so the
            // manifest and the archive agree.
            zip.CreateEntryFromFile(dbPath, userData.DatabaseName);
            foreach (var extra in extracted.UserMarkups)
                zip.CreateEntryFromFile(Path.Combine(extracted.Dir, extra), Path.GetFileName(extra));
        }
        // The archive is built under .tmp and moved into place, so an interrupted write never
        // leaves a partial file at the final path. An existing backup there is replaced.
        File.Move(tmp, file, overwrite: true);
    }
}
