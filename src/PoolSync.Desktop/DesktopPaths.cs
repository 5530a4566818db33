namespace PoolSync.Desktop;

/// <summary>Onde o PoolSync guarda o que é dele neste PC: pastas de trabalho, backups, logs e os arquivos de
/// configuração, credenciais e estado.</summary>
public sealed class DesktopPaths(string root)
{
    public string Root { get; } = root;
    /// <summary>
    /// Every path is derived from Root on each access. Nothing exists on disk until EnsureCreated
    /// runs.
    /// </summary>
    public string WorkDir => Path.Combine(Root, "work");
    public string BackupsDir => Path.Combine(Root, "backups");
    public string RecoveredDir => Path.Combine(Root, "recovered");
    public string LogsDir => Path.Combine(Root, "logs");
    public string SettingsFile => Path.Combine(Root, "settings.json");
    public string CredentialsFile => Path.Combine(Root, "credentials.bin");
    public string StateFile => Path.Combine(Root, "state.bin");
    public string AppliedFile => Path.Combine(Root, "applied.json");

    /// <summary>Sob o LocalApplicationData do usuário.</summary>
    public static DesktopPaths Default()
        => new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PoolSyncLibrary"));

    public void EnsureCreated()
    {
        foreach (var dir in new[] { WorkDir, BackupsDir, RecoveredDir, LogsDir })
            Directory.CreateDirectory(dir);
    }

    /// <summary>Apaga tudo o que o PoolSync guardou neste PC, menos os backups. Devolve quantos itens não puderam ser apagados.</summary>
    public int ClearLocalData()
    {
        // A missing root means nothing to clear and zero failures.
        if (!Directory.Exists(Root)) return 0;
        var failed = 0;
        // Backups are skipped by exact string match, which holds only because both strings are
        // built from the same Root.
        foreach (var entry in Directory.EnumerateFileSystemEntries(Root).Where(e => e != BackupsDir))
        {
            try
            {
                if (Directory.Exists(entry)) Directory.Delete(entry, recursive: true);
                else File.Delete(entry);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // A folder that fails counts once, however many files it holds.
                failed++;
            }
        }
        return failed;
    }
}
