/*
 * Retries an async action after transient SyncServerException failures, with a wait that starts at
 * InitialDelay and doubles up to MaxDelay. The server's Retry-After replaces the computed wait
 * when present, and the delay function can be injected, so tests need not really sleep.
 */
using PoolSync.Protocol;

namespace PoolSync.Core.Net;

/// <summary>Backoff exponencial para erros transitórios (rede, 429, 5xx).</summary>
public sealed class RetryPolicy
{
    public static readonly TimeSpan InitialDelay = TimeSpan.FromSeconds(2);

    public static readonly TimeSpan MaxDelay = TimeSpan.FromMinutes(5);

    /// <summary>
    /// With one attempt, the check attempt &lt; attempts fails at once, so every failure propagates
    /// without a retry.
    /// </summary>
    public static RetryPolicy None { get; } = new(1);

    private readonly int attempts;
    private readonly Func<TimeSpan, CancellationToken, Task> delay;

    /// <summary>
    /// maxAttempts counts the first call as well. A value of 0 or less still runs the action once.
    /// </summary>
    public RetryPolicy(int maxAttempts = 5, Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        attempts = maxAttempts;
        this.delay = delay ?? ((d, ct) => Task.Delay(d, ct));
    }

    public async Task<T> ExecuteAsync<T>(Func<Task<T>> action, CancellationToken ct)
    {
        var wait = InitialDelay;
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                return await action();
            }
            catch (SyncServerException error) when (error.IsTransient && attempt < attempts)
            {
                // With the default 5 attempts, the pauses are 2, 4, 8 and 16 s, and the fifth
                // failure is rethrown. A Retry-After value is capped at MaxDelay and does not stop
                // the doubling of wait.
                var pause = error.RetryAfter ?? wait;
                if (pause > MaxDelay) pause = MaxDelay;

                await delay(pause, ct);
                wait = TimeSpan.FromTicks(Math.Min(wait.Ticks * 2, MaxDelay.Ticks));
            }
        }
    }
}
