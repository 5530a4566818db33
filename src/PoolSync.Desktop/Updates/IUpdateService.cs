namespace PoolSync.Desktop.Updates;

/// <summary>Instalador e atualizações: a abstração sobre o
/// autoupdate do Velopack — o app baixa a atualização em segundo plano e a aplica ao
/// reiniciar ou ao sair.</summary>
public interface IUpdateService
{
    /// <summary>Se este executável roda de uma instalação feita pelo pacote; fora dela não há
    /// o que atualizar.</summary>
    bool IsInstalled { get; }

    /// <summary>Há uma atualização baixada esperando <see cref="ApplyAndRestart"/> ou
    /// <see cref="ApplyOnExit"/>.</summary>
    bool ReadyToApply { get; }

    /// <summary>A versão da atualização baixada, quando <see cref="ReadyToApply"/>.</summary>
    string? ReadyVersion { get; }

    /// <summary>Procura e baixa uma atualização, informando o progresso (0 a 100) em
    /// <paramref name="progress"/>.</summary>
    Task<bool> CheckAndDownloadAsync(IProgress<int> progress, CancellationToken ct);

    /// <summary>Aplica a atualização baixada e reinicia o app.</summary>
    void ApplyAndRestart();

    /// <summary>Aplica a atualização baixada quando o app sair.</summary>
    void ApplyOnExit();
}

/// <summary>Resultado de uma verificação de atualização.</summary>
public enum UpdateCheckStatus
{
    /// <summary>O app não roda de uma instalação; não há como atualizar.</summary>
    NotInstalled,

    /// <summary>Nenhuma atualização disponível.</summary>
    UpToDate,

    /// <summary>Uma atualização foi baixada e pode ser aplicada por
    /// <see cref="IUpdateService.ApplyAndRestart"/> ou
    /// <see cref="IUpdateService.ApplyOnExit"/>.</summary>
    Ready,

    /// <summary>A verificação ou o download falhou.</summary>
    Failed,
}

/// <summary>
/// Steps of an update as the app reports them. Idle must stay first: as value zero it is the phase
/// that default(UpdateProgress) carries, which the UpdateProgress summary promises.
/// </summary>
public enum UpdatePhase
{
    Idle,
    Checking,
    Downloading,
    /// <summary>
    /// Installing is the last phase; no phase in this enum follows it.
    /// </summary>
    Ready, Installing,
}
