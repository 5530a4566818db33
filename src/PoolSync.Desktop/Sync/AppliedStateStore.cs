using System.Text.Json;
using System.Text.Json.Serialization;
using PoolSync.Core.Model;

namespace PoolSync.Desktop.Sync;

/// <summary>O estudo (e a data de criação do arquivo do banco) que por último se sabe estar tanto no JW Library
/// quanto na conta: o "antes" do próximo ciclo.</summary>
public sealed record AppliedState(IReadOnlyList<StudyRecord> Records, DateTime DbCreatedUtc)
{
    [JsonIgnore]
    public StudyState State => StudyState.From(Records);
}

public sealed class AppliedStateStore(string path)
{
    /// <summary>O que foi gravado por último; null na primeira sincronização deste PC (ou arquivo ilegível).</summary>
    public AppliedState? Load()
    {
        try
        {
            // Only unreadable JSON becomes null. An I/O error while reading propagates to the
            // caller.
            return File.Exists(path) ? JsonSerializer.Deserialize<AppliedState>(File.ReadAllBytes(path), PoolSyncJson.Options) : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public void Save(StudyState state, DateTime dbCreatedUtc)
    {
        // Writing to a temporary file and then replacing means a crash mid-write leaves the
        // previous file whole, not a truncated one.
        var tmp = path + ".tmp";
        File.WriteAllBytes(tmp, JsonSerializer.SerializeToUtf8Bytes(
            new AppliedState(state.Records.Values.ToList(), dbCreatedUtc), PoolSyncJson.Options));
        File.Move(tmp, path, overwrite: true);
    }
}
