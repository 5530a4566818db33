using PoolSync.Core.Model;
using PoolSync.Desktop.JwLibrary;

namespace PoolSync.Desktop.Db;

/// <summary>Decora o acesso real ao banco do JW Library suprimindo o watcher de mudanças
/// durante cada operação, para que as gravações e o backup do próprio PoolSync não contem
/// como uma mudança do usuário ("ignorar as mudanças que o próprio PoolSync
/// acabou de fazer").</summary>
public sealed class SuppressingGateway : IJwLibraryGateway
{
    private readonly IJwLibraryGateway _inner;
    private readonly IChangeSignal _signal;

    public SuppressingGateway(IJwLibraryGateway inner, IChangeSignal signal)
    {
        _inner = inner;
        _signal = signal;
    }

    /// <summary>
    /// Locate and Read change no files, so they pass through without suppression.
    /// </summary>
    public JwLibraryLocateResult Locate() => _inner.Locate();

    public DbSnapshot Read(JwLibraryLocation location) => _inner.Read(location);

    public DbSnapshot Write(JwLibraryLocation location, StudyState state)
    {
        // Suppression covers the whole write, including the renames and deletes of the swap. It
        // ends on dispose even when Write throws.
        using (_signal.Suppress())
        {
            return _inner.Write(location, state);
        }
    }

    public string Backup(JwLibraryLocation location)
    {
        // O backup copia o próprio banco — sem suprimir o watcher, a mudança que o
        // backup causou seria tomada por uma mudança do usuário.
        using (_signal.Suppress())
        {
            return _inner.Backup(location);
        }
    }
}
