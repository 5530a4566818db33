using System.Threading.Channels;
using PoolSync.Core.Net;
using PoolSync.Core.Sync;
using PoolSync.Desktop.Db;
using PoolSync.Desktop.JwLibrary;

namespace PoolSync.Desktop.Sync;

public sealed class SyncLoop
{
    // Piso quando um ciclo falha transitoriamente (escrita negada, banco ocupado,
    // rede fora). Sem ele o laço girava sem pausa: a cada falha o gatilho voltava e
    // o ciclo rodava de novo na mesma hora contra o mesmo obstáculo.
    private static readonly TimeSpan MinBackoff = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan MaxBackoff = TimeSpan.FromMinutes(5);

    // O poll não pode virar laço apertado quando dá erro, nem quando o servidor
    // responde no mesmo instante.
    private static readonly TimeSpan LongPollError = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan LongPollBrake = TimeSpan.FromSeconds(1);

    private SyncCoordinator _coordinator;
    private SyncEngine _engine;
    private ISyncApi _api;
    private IJwLibraryProcess _process;
    private IChangeSignal _changes;
    private TimeProvider _time;
    private readonly Channel<bool> _triggers;
    private int _manualRequested;
    private int _waitingForExit;
    private int _retryScheduled;
    private int _cyclesCompleted;
    private TimeSpan _backoff;

    public SyncLoop(SyncCoordinator coordinator, SyncEngine engine, ISyncApi api,
        IJwLibraryProcess process, IChangeSignal changes, TimeProvider time)
    {
        _coordinator = coordinator;
        _engine = engine;
        _api = api;
        _process = process;
        _changes = changes;
        _time = time;
        // With capacity 1 and DropWrite, a burst of triggers collapses into one pending cycle. A
        // trigger that arrives during a running cycle still queues one more.
        _triggers = Channel.CreateBounded<bool>(new BoundedChannelOptions(1)
        {
            FullMode = BoundedChannelFullMode.DropWrite,
            SingleReader = true
        });
        _backoff = MinBackoff;
    }

    // Falha que o laço não sabe tratar (alguém se inscreveu no coordenador e lançou).
    // Sem canal, a exceção subia pelo await e virava fim silencioso do Task do laço.
    public event Action<Exception>? UnexpectedError;

    /// <summary>Pede um ciclo. Chamadas repetidas em rajada colapsam em uma só.</summary>
    public void Trigger()
    {
        _triggers.Writer.TryWrite(true);
    }

    /// <summary>Sincronizar agora: ignora a configuração manual para baixar (respeitada
    /// no padrão, em que o operador quer aprovar antes de aplicar outras publicações).</summary>
    public void SyncNow()
    {
        // The flag is set before triggering. If the trigger is dropped because one is already
        // pending, the pending one consumes the flag.
        Volatile.Write(ref _manualRequested, 1);
        Trigger();
    }

    public Task RunAsync(CancellationToken ct)
    {
        // Nunca sobre o chamador: o código de ViewModel roda na thread de UI, e este
        // laço chama o motor de sincronização bloqueante dentro do SyncOnceAsync.
        // Rodando inline, o primeiro Trigger() travava a interface. Numa thread do pool
        // o coordenador e o long-poll rodam em paralelo de verdade.
        return Task.Run(() => RunCoreAsync(ct), CancellationToken.None);
    }

    private async Task RunCoreAsync(CancellationToken ct)
    {
        Action onWaitForExit = () =>
        {
            // At most one exit waiter runs at a time; the flag resets when the exit is seen or the
            // wait fails.
            if (Interlocked.CompareExchange(ref _waitingForExit, 1, 0) == 0)
                Task.Run(() => WaitForExitThenTriggerAsync(ct), CancellationToken.None);
        };
        _coordinator.WaitForJwLibraryExitRequested += onWaitForExit;

        if (_changes != null)
            _changes.Changed += Trigger;

        // The long poll starts before the first trigger and runs alongside the loop. It is awaited
        // only after the loop ends.
        var longPoll = LongPollAsync(ct);

        Trigger();

        try
        {
            await foreach (var _ in _triggers.Reader.ReadAllAsync(ct).ConfigureAwait(false))
            {
                try
                {
                    // Exchange reads and clears the flag in one step, so a manual request is used
                    // by exactly one cycle.
                    await (Interlocked.Exchange(ref _manualRequested, 0) == 1
                            ? _coordinator.SyncNowAsync(ct)
                            : _coordinator.SyncOnceAsync(ct))
                        .ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    RaiseUnexpected(ex);
                }

                // This counts cycles that threw as well. The long poll uses the count to tell that
                // a cycle has run since its trigger.
                Interlocked.Increment(ref _cyclesCompleted);
                // Any outcome that is not transient resets the backoff to its floor.
                if (_coordinator.LastCycleFailedTransiently)
                    ScheduleRetry(ct);
                else
                    _backoff = MinBackoff;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        finally
        {
            _coordinator.WaitForJwLibraryExitRequested -= onWaitForExit;

            if (_changes != null)
                _changes.Changed -= Trigger;
        }

        await longPoll.ConfigureAwait(false);
    }

    // Agenda o recomeço do ciclo depois de uma falha transitória. O Delay usa o relógio
    // injetado para o comportamento ser testável.
    private void ScheduleRetry(CancellationToken ct)
    {
        // Only one retry is pending at a time. Transient failures during the wait do not stack
        // extra delays.
        if (Interlocked.CompareExchange(ref _retryScheduled, 1, 0) != 0) return;

        var wait = _backoff;
        // The wait doubles up to the cap: 5s, 10s, 20s, 40s, 80s, 160s, then 300s.
        _backoff = TimeSpan.FromTicks(Math.Min(_backoff.Ticks * 2, MaxBackoff.Ticks));

        Task.Delay(wait, _time, ct).ContinueWith(t =>
        {
            Volatile.Write(ref _retryScheduled, 0);
            // On cancellation only the flag is reset and no cycle is requested.
            if (t.IsCompletedSuccessfully) Trigger();
        }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
    }

    private async Task WaitForExitThenTriggerAsync(CancellationToken ct)
    {
        try
        {
            await _process.WaitForExitAsync(ct).ConfigureAwait(false);
            // The flag is cleared before triggering, so a cycle that again finds JW Library open
            // can start a new wait.
            Volatile.Write(ref _waitingForExit, 0);
            Trigger();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            Volatile.Write(ref _waitingForExit, 0);
            RaiseUnexpected(ex);
        }
    }

    private void RaiseUnexpected(Exception ex)
    {
        // Observador de erro que lança não pode matar o laço — e o próprio laço já está
        // engolindo a sua, então relançar aqui seria trocar um buraco por outro.
        try { UnexpectedError?.Invoke(ex); } catch (Exception) { }
    }

    // Fica pendurado no servidor esperando mudanças depois do cursor local. Cada volta
    // tem um piso de LongPollBrake, para um servidor que responde no mesmo instante não
    // virar laço apertado.
    private async Task LongPollAsync(CancellationToken ct)
    {
        // Mesmo cursor com mudanças pendentes depois de um ciclo já completado: o espelho
        // está preso, e as voltas seguintes esperam cada vez mais.
        long? triggeredCursor = null;
        int cyclesAtTrigger = 0;
        var stuckWait = MinBackoff;

        // Falhas seguidas do poll; quando o servidor volta, dispara um ciclo.
        int failures = 0;

        while (!ct.IsCancellationRequested)
        {
            PoolSync.Protocol.ChangesetPage? page;
            TimeSpan held;
            try
            {
                // Enquanto o ciclo está emperrado o cursor não anda: espera antes de
                // perguntar de novo.
                var statusKind = _coordinator.Current.Status.Kind;
                // These statuses wait on the user. Polling would only trigger cycles that stop at
                // the same point.
                if (statusKind is SyncStatusKind.FirstSyncConfirmation or SyncStatusKind.MassDeletionGuard)
                {
                    await Task.Delay(LongPollError, _time, ct).ConfigureAwait(false);
                    continue;
                }

                var cursor = _engine.Local.Cursor;

                // Cursor novo: a contagem de espera recomeça.
                if (triggeredCursor != cursor)
                {
                    triggeredCursor = null;
                    stuckWait = MinBackoff;
                }

                var startedAt = _time.GetTimestamp();
                page = await _api.WaitChangesetsAsync(cursor, ct).ConfigureAwait(false);
                if (failures > 0)
                {
                    failures = 0;
                    // O servidor voltou: um ciclo recupera o que ficou para trás.
                    Trigger();
                }

                if (page is { Items.Count: > 0 })
                {
                    // This is the first time this cursor has pending items: trigger once and
                    // remember how many cycles had finished.
                    if (triggeredCursor != cursor)
                    {
                        triggeredCursor = cursor;
                        cyclesAtTrigger = Volatile.Read(ref _cyclesCompleted);
                        Trigger();
                    }

                    else if (Volatile.Read(ref _cyclesCompleted) > cyclesAtTrigger)
                    {
                        // Items are still pending on the same cursor after a cycle ran. Each pass
                        // waits longer: 5s, 10s… up to 300s.
                        await Task.Delay(stuckWait, _time, ct).ConfigureAwait(false);
                        stuckWait = TimeSpan.FromTicks(Math.Min(stuckWait.Ticks * 2, MaxBackoff.Ticks));
                    }
                }

                // A trava só alcança o servidor que responde no mesmo instante.
                held = _time.GetElapsedTime(startedAt);
                // The brake applies only when the answer came in under a second. A poll that
                // actually waited continues at once.
                if (held < LongPollBrake)
                    await Task.Delay(LongPollBrake - held, _time, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            // Qualquer erro do sondador (rede, serviço fora do ar) é recuperável: a espera
            // de sempre segue viva apesar disso.
            catch (Exception)
            {
                // The failure count makes the next successful poll trigger a catch-up cycle. The
                // 5s wait keeps a failing server from being hit in a tight loop.
                failures++;
                try { await Task.Delay(LongPollError, _time, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
                continue;
            }
        }
    }
}
