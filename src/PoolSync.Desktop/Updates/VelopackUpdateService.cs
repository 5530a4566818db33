using Velopack;

namespace PoolSync.Desktop.Updates;

/// <summary>Onde está a atualização agora; o valor padrão é <see cref="UpdatePhase.Idle"/>.</summary>
public readonly record struct UpdateProgress(UpdatePhase Phase, int Percent = 0, string? Version = null);

/// <summary>Resultado de "procurar atualização agora".</summary>
public sealed record UpdateCheckOutcome(UpdateCheckStatus Status, string? Version = null);

/// <summary>O autoupdate do Velopack sobre o feed em <c>url</c>.</summary>
public sealed class VelopackUpdateService(string url) : IUpdateService
{
    private readonly UpdateManager _manager = new(url);
    private VelopackAsset? _ready;

    public bool IsInstalled => _manager.IsInstalled;

    public bool ReadyToApply => Ready is not null;

    public string? ReadyVersion => Ready?.Version.ToString();

    /// <summary>
    /// Prefers the release downloaded in this run; otherwise it uses the one the manager reports as
    /// pending restart, so an update downloaded before an earlier restart still counts as ready.
    /// </summary>
    private VelopackAsset? Ready => _ready ?? _manager.UpdatePendingRestart;

    public async Task<bool> CheckAndDownloadAsync(IProgress<int> progress, CancellationToken ct)
    {
        // The check takes no token, so ct can cancel only the download.
        var update = await _manager.CheckForUpdatesAsync().ConfigureAwait(false);
        if (update is null) return false;
        await _manager.DownloadUpdatesAsync(update, progress.Report, ct).ConfigureAwait(false);
        // Set only after the download completes; a failed or cancelled download throws first and
        // leaves _ready unchanged.
        _ready = update.TargetFullRelease;
        return true;
    }

    public void ApplyAndRestart() => _manager.ApplyUpdatesAndRestart(Ready);

    public void ApplyOnExit() => _manager.WaitExitThenApplyUpdates(Ready, silent: true, restart: false);
}
