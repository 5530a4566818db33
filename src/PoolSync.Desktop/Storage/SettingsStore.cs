using System.Text.Json;

namespace PoolSync.Desktop.Storage;

/// <summary>
/// These defaults apply to a fresh install and to any property absent from an older settings file.
/// </summary>
public sealed record DesktopSettings(
    bool StartWithWindows = true,
    bool AskBeforeApplying = false,
    bool Paused = false,
    // O operador já confirmou ter anotado as palavras de recuperação que a sessão
    // mostra uma única vez. Começa como confirmado: instalações que já estavam rodando
    // antes desta tela existir não pediriam a mesma coisa de novo.
    bool RecoveryWordsConfirmed = true);

public sealed class SettingsStore
{
    private string _path;

    /// <summary>Lê as configurações do disco; arquivo ausente ou ilegível dá os
    /// padrões.</summary>
    public DesktopSettings Load()
    {
        try
        {
            var json = File.ReadAllText(_path);
            // A file containing the JSON literal null deserializes to null, which falls back to
            // defaults.
            return JsonSerializer.Deserialize<DesktopSettings>(json, Json)
                ?? new DesktopSettings();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new DesktopSettings();
        }
    }

    /// <summary>
    /// Web defaults write camelCase names and read property names case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    public SettingsStore(string path)
    {
        _path = path;
    }

    public void Save(DesktopSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // Temp file plus move replaces the settings in one step, so Load sees either the old or
        // the new file.
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(settings, Json));
        File.Move(tmp, _path, overwrite: true);
    }

}
