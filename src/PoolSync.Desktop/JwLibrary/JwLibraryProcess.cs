using System.Diagnostics;

namespace PoolSync.Desktop.JwLibrary;

/// <summary>Vigia o JW Library na sessão do usuário: o pacote é do MSIX, e a espera
/// precisa valer para qualquer instalação dele.</summary>
public sealed class JwLibraryProcess : IJwLibraryProcess
{
    // 2s dá para liberar uma aplicação rapidamente ao usuário sem taxar a CPU
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

    /// <summary>O processo sem extensão; o executável chama JWLibrary.exe.</summary>
    public const string ProcessName = "JWLibrary";

    private TimeProvider _time;
    private readonly int _session;

    public JwLibraryProcess(TimeProvider time)
    {
        _time = time;
        _session = Process.GetCurrentProcess().SessionId;
    }

    public bool IsRunning
    {
        get
        {
            var processes = Process.GetProcessesByName(ProcessName);
            try
            {
                // Only processes in this Windows session count, so another user's running copy
                // does not hold up the wait.
                return processes.Any(p => p.SessionId == _session);
            }
            finally
            {
                // Each Process returned holds a handle; all are disposed, even when Any stops
                // early or throws.
                foreach (var p in processes) p.Dispose();
            }
        }
    }

    public async Task WaitForExitAsync(CancellationToken ct)
    {
        while (IsRunning)
        {
            // Delaying through TimeProvider lets tests advance the clock; cancelling ct ends the
            // wait with an exception.
            await Task.Delay(PollInterval, _time, ct).ConfigureAwait(false);
        }
    }
}
