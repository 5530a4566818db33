namespace PoolSync.Core.Sync;

/// <summary>Carimbo de um relógio lógico híbrido: ordena por relógio de parede, contador e, no empate, aparelho —
/// a mesma ordem em todo aparelho, por isso "o último vence" converge.</summary>
public sealed record HlcTimestamp(long WallMs, int Counter, string DeviceId) : IComparable<HlcTimestamp>
{
    public int CompareTo(HlcTimestamp? other)
    {
        if (other is null) return 1;
        var c = WallMs.CompareTo(other.WallMs);
        if (c == 0) c = Counter.CompareTo(other.Counter);
        // Ties are broken by ordinal device id, so stamps with equal wall and counter from two
        // devices still order the same everywhere.
        return c != 0 ? c : string.CompareOrdinal(DeviceId, other.DeviceId);
    }
}

/// <summary>Relógio lógico híbrido do aparelho: cada alteração local ganha um carimbo maior que todos os
/// já vistos, mesmo com o relógio do sistema atrasado.</summary>
public sealed class HybridLogicalClock(string deviceId, Func<long> nowMs)
{
    private readonly Lock _lock = new();
    private long _wall;
    private int _counter;

    public string DeviceId { get; } = deviceId;

    public (long Wall, int Counter) State { get { lock (_lock) return (_wall, _counter); } }

    /// <summary>Um carimbo novo para uma alteração deste aparelho.</summary>
    public HlcTimestamp Next()
    {
        lock (_lock)
        {
            var now = nowMs();
            // If the system clock goes back, the wall time holds and the counter grows. For
            // example, wall 1000 and counter 2 with now = 990 gives (1000, 3).
            if (now > _wall) (_wall, _counter) = (now, 0);
            else _counter++;
            return new HlcTimestamp(_wall, _counter, DeviceId);
        }
    }

    /// <summary>Leva em conta um carimbo recebido: o próximo local vem depois dele.</summary>
    public void Observe(HlcTimestamp stamp)
    {
        lock (_lock)
        {
            // Only raises the state and never lowers it. After observing (1000, 5), a Next at now
            // ≤ 1000 returns (1000, 6).
            if (stamp.WallMs > _wall || stamp.WallMs == _wall && stamp.Counter > _counter)
                (_wall, _counter) = (stamp.WallMs, stamp.Counter);
        }
    }

    /// <summary>
    /// Sets the state unconditionally, even backwards; meant for resuming the persisted wall and
    /// counter.
    /// </summary>
    public void Restore(long wall, int counter)
    {
        lock (_lock) (_wall, _counter) = (wall, counter);
    }
}
