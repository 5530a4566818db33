using System.Globalization;
using PoolSync.Core.Format;
using PoolSync.Desktop.JwLibrary;

namespace PoolSync.Desktop.Db;

/// <summary>Anel de backups .jwlibrary do banco do JW Library, gravados na pasta de
/// backups do cliente e podados aos mais recentes.</summary>
public sealed class BackupRing
{
    private DesktopPaths _paths;
    private TimeProvider _time;

    private readonly int _keep;

    public BackupRing(DesktopPaths paths, TimeProvider time, int keep = 10)
    {
        _paths = paths;
        _time = time;
        // keep must be at least 1. With keep = 10, the save that writes an 11th backup deletes the
        // oldest.
        if (keep < 1) throw new ArgumentOutOfRangeException(nameof(keep),
            "O anel precisa guardar ao menos 1 backup.");
        _keep = keep;
    }

    /// <summary>Gera um backup e poda o anel. Devolve o caminho do backup criado.
    ///
    /// O nome leva o instante com milissegundos; dois backups no mesmo milissegundo
    /// ganham um sufixo sequencial.</summary>
    public string Save(JwLibraryLocation location)
    {
        var now = _time.GetUtcNow();
        // Each call gets its own staging folder, and the finally block removes it even when the
        // backup fails.
        var stage = Path.Combine(_paths.WorkDir, "backup-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);

        try
        {
            var db = DbReader.CopyDatabase(location, stage);

            // The manifest stamp has second precision; only the file name carries milliseconds.
            var ts = now.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            var manifest = new JwlManifest(
                Name: "PoolSync Library",
                CreatedUtc: ts,
                Version: 1,
                MinVersion: 0,
                UserData: new UserDataBackupInfo(ts, Environment.MachineName, "userData.db", Path: "", Size: 0));

            var extracted = new ExtractedBackup(
                Dir: stage,
                Manifest: manifest,
                DatabasePath: db,
                UserMarkups: Array.Empty<string>());

            var file = FreeName(now);
            JwlBackup.Create(file, extracted, db, Environment.MachineName, now);

            // Pruning runs after the new file exists, so that file counts toward _keep. It sorts
            // last and keep is at least 1, so it is never the one pruned.
            Prune();
            return file;
        }
        finally
        {
            DbReader.TryDeleteDirectory(stage);
        }
    }

    /// <summary>Do mais antigo para o mais novo.</summary>
    public IReadOnlyList<string> List()
    {
        if (!Directory.Exists(_paths.BackupsDir)) return new List<string>();
        // The stamp is fixed-width and zero-padded, so ordinal order is chronological order;
        // same-millisecond files then sort by number.
        return Directory.GetFiles(_paths.BackupsDir, "PoolSyncLibrary-*.jwlibrary")
            .OrderBy(Stamp, StringComparer.Ordinal)
            .ThenBy(Sequence)
            .ToList();
    }

    private string FreeName(DateTimeOffset now)
    {
        var baseName = "PoolSyncLibrary-" + now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture) + "Z";
        var path = Path.Combine(_paths.BackupsDir, baseName + ".jwlibrary");
        // The unsuffixed name counts as 1, so suffixes start at "-2", then "-3", matching
        // Sequence.
        var seq = 2;
        while (File.Exists(path))
        {
            path = Path.Combine(_paths.BackupsDir, $"{baseName}-{seq}.jwlibrary");
            seq++;
        }
        return path;
    }

    /// <summary>O instante do nome, sem o sufixo sequencial: os sufixos de mesmo
    /// milissegundo ordenam à parte, numericamente, porque "-10" vem antes de "-2" por
    /// bytes.</summary>
    private static string Stamp(string path)
    {
        var name = Path.GetFileNameWithoutExtension(path);
        var z = name.IndexOf('Z', StringComparison.Ordinal);
        // The "PoolSyncLibrary-" prefix has no 'Z', so the first 'Z' ends the stamp.
        return z >= 0 ? name.Substring(0, z + 1) : name;
    }

    private static int Sequence(string path)
    {
        var name = Path.GetFileNameWithoutExtension(path);
        var z = name.IndexOf("Z-", StringComparison.Ordinal);
        // No "Z-" suffix gives 1, so the unsuffixed file sorts before its "-2" sibling.
        return z >= 0 && int.TryParse(name.Substring(z + 2),
            NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 1;
    }

    private void Prune()
    {
        var all = List();
        // Math.Max keeps the count at zero when there are fewer than _keep files. A file that
        // fails to delete stays and is tried again on the next prune.
        foreach (var old in all.Take(Math.Max(0, all.Count - _keep)))
        {
            try { File.Delete(old); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
