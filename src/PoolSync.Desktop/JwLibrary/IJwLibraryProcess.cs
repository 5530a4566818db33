namespace PoolSync.Desktop.JwLibrary;

/// <summary>Visão de "o JW Library está aberto?" — o processo real em produção, um fake nos
/// testes. Nos testes dá pra alternar o estado e até trocar a resposta no meio de uma
/// chamada, o que é como reproduzimos toda a matriz deterministicamente (zero Task.Delay,
/// regra do projeto).</summary>
public interface IJwLibraryProcess
{
    /// <summary>
    /// SafeDbWriter reads this twice per write: before the backup and again just before the swap. A
    /// fake can change the answer between the two.
    /// </summary>
    bool IsRunning { get; }

    /// <summary>Completa quando o processo sai — para a tela de status reagir ao usuário
    /// fechar o app sem fazer a app consultar a cada tique.</summary>
    Task WaitForExitAsync(CancellationToken ct);
}
