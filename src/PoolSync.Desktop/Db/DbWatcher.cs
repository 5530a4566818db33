using PoolSync.Desktop.JwLibrary;

namespace PoolSync.Desktop.Db;

/// <summary>
/// Sinaliza mudança no banco do JW Library. A localização é resolvida sob demanda;
/// eventos do sistema de arquivos armam um timer de silêncio e um timer de segurança
/// reavalia periodicamente. Changed dispara só quando a assinatura (tamanho e data
/// de escrita do .db e do WAL) difere da última registrada.
/// </summary>
public sealed class DbWatcher : IChangeSignal, IDisposable
{
    static readonly TimeSpan DefaultQuiet = TimeSpan.FromSeconds(10);
    static readonly TimeSpan DefaultSafety = TimeSpan.FromMinutes(5);

    readonly Func<JwLibraryLocation?> _locate;
    readonly bool _watchFileSystem;
    readonly TimeSpan _quiet;
    readonly ITimer _quietTimer;
    readonly ITimer _safetyTimer;
    readonly Lock _lock = new();

    JwLibraryLocation? _location;
    FileSystemWatcher? _watcher;
    Signature _last = Missing;
    int _suppressed;
    volatile bool _disposed;

    public DbWatcher(JwLibraryLocation location, TimeProvider time,
        TimeSpan? quiet = null, TimeSpan? safetyInterval = null, bool watchFileSystem = true)
        : this(() => location, time, quiet, safetyInterval, watchFileSystem) { }

    /// <summary>A localização é pedida ao locator a cada avaliação, até ser encontrada.</summary>
    public DbWatcher(Func<JwLibraryLocation?> locate, TimeProvider time,
        TimeSpan? quiet = null, TimeSpan? safetyInterval = null, bool watchFileSystem = true)
    {
        _locate = locate;
        _watchFileSystem = watchFileSystem;
        _quiet = quiet ?? DefaultQuiet;
        var safety = safetyInterval ?? DefaultSafety;
        // Created disarmed and before Resolve, because Resolve can attach watcher events that call
        // OnFileEvent, and that rearms this timer.
        _quietTimer = time.CreateTimer(_ => Evaluate(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);

        lock (_lock)
        {
            Resolve();
            _last = Compute();
        }

        // Started only after the baseline is stored, so a tick cannot run ahead of the constructor
        // and report the initial state as a change.
        _safetyTimer = time.CreateTimer(_ => Evaluate(), null, safety, safety);
    }

    public event Action? Changed;

    // Escritas próprias não contam como mudança do usuário: enquanto houver supressão
    // a avaliação é ignorada, e ao fim dela a assinatura atual vira a base.
    public IDisposable Suppress()
    {
        lock (_lock) _suppressed++;
        return new Suppression(this);
    }

    private sealed class Suppression(DbWatcher owner) : IDisposable
    {
        int _done;
        public void Dispose()
        {
            // The exchange makes repeated Dispose calls end the suppression only once.
            if (Interlocked.Exchange(ref _done, 1) == 0) owner.EndSuppression();
        }
    }

    internal void OnFileEvent()
    {
        lock (_lock)
        {
            if (_disposed) return;
            // Each event restarts the quiet period. With a 10 s quiet, events at 0 s and 4 s
            // produce one evaluation at 14 s.
            _quietTimer.Change(_quiet, Timeout.InfiniteTimeSpan);
        }
    }

    private void Resolve()
    {
        try
        {
            // The first non-null result is kept, and the locator is not called again after that.
            _location ??= _locate();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // Registro ou permissão indisponível: sem localização a assinatura é
            // a marca de ausência.
            return;
        }

        // The watcher is created at most once, and only when the folder exists. Until then each
        // evaluation tries again.
        if (_watcher != null || !_watchFileSystem || _location is not { } l || !Directory.Exists(l.UserDataDir)) return;

        try
        {
            var watcher = new FileSystemWatcher(l.UserDataDir, "userData.db*")
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                IncludeSubdirectories = false
            };
            watcher.Changed += (_, _) => OnFileEvent();
            watcher.Created += (_, _) => OnFileEvent();
            watcher.Deleted += (_, _) => OnFileEvent();
            watcher.Renamed += (_, _) => OnFileEvent();
            watcher.Error += (_, e) => OnWatcherError(watcher, e);
            watcher.EnableRaisingEvents = true;
            _watcher = watcher;
        }
        catch (Exception e) when (e is ArgumentException or IOException or UnauthorizedAccessException)
        {
            // Sem watcher, o timer de segurança cobre as mudanças.
        }
    }

    // Estouro de buffer mantém o watcher; outros erros o descartam para que Resolve
    // crie outro. Nos dois casos, a assinatura é reavaliada depois do silêncio.
    private void OnWatcherError(FileSystemWatcher source, ErrorEventArgs e)
    {
        if (e.GetException() is not InternalBufferOverflowException)
        {
            lock (_lock)
            {
                // The field is cleared only when this is still the current watcher. A replacement
                // watcher is left alone.
                if (ReferenceEquals(_watcher, source)) _watcher = null;
            }

            source.Dispose();
        }

        OnFileEvent();
    }

    private void Evaluate()
    {
        lock (_lock)
        {
            // Um callback de timer já em andamento pode chegar depois do Dispose.
            if (_disposed || _suppressed > 0) return;

            Resolve();
            var now = Compute();
            if (now == _last) return;
            _last = now;
        }

        // Raised outside the lock, so handlers do not hold up file events or timer callbacks.
        if (!_disposed) Changed?.Invoke();
    }

    private void EndSuppression()
    {
        lock (_lock)
        {
            if (_suppressed > 0) _suppressed--;
            // A base passa a incluir as escritas feitas durante a supressão.
            if (_suppressed == 0) _last = Compute();
        }
    }

    private Signature Compute()
        => _location is not { } l ? Missing
            : new Signature(Sign(l.DbPath), Sign(l.WalPath));

    // Tamanho e data de escrita; (-1, -1) para arquivo ausente.
    private static (long Length, long LastWriteTicks) Sign(string path)
    {
        var fi = new FileInfo(path);
        // A missing file gives -1, so it never matches an existing empty file.
        return fi.Exists ? (fi.Length, fi.LastWriteTimeUtc.Ticks) : (-1, -1);
    }

    private readonly record struct Signature((long Length, long LastWriteTicks) Db, (long Length, long LastWriteTicks) Wal);

    private static readonly Signature Missing = new((-1, -1), (-1, -1));

    public void Dispose()
    {
        FileSystemWatcher? watcher;
        lock (_lock)
        {
            if (_disposed) return;
            _disposed = true;
            watcher = _watcher;
            _watcher = null;
        }

        // Disposed outside the lock. Callbacks that are still in flight return early because of
        // _disposed.
        watcher?.Dispose();
        _quietTimer.Dispose();
        _safetyTimer.Dispose();
    }
}
