namespace PoolSync.Desktop.Db;

/// <summary>Fonte de eventos de mudança — o watcher real do banco do JW Library quando ele
/// está rodando, ou um sintético nos testes.</summary>
public interface IChangeSignal
{
    /// <summary>
    /// Nullable because it is null while no handler is subscribed.
    /// </summary>
    event Action? Changed;

    /// <summary>Suprime eventos durante uma operação do próprio PoolSync (release ao Dispose).</summary>
    IDisposable Suppress();
}
