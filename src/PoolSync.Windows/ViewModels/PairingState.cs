using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PoolSync.Windows.ViewModels;

public enum PairingState
{
    None,
    ShowingQr,
    Claimed,
    Done,
    Expired,
}

/// <summary>The account's pairing calls, handed in by the window: start (the QR), wait for a claim, approve, reject.</summary>
public sealed record PairingServices(
    Func<CancellationToken, Task<PoolSync.Core.Crypto.PairingQr>> Start,
    Func<Guid, CancellationToken, Task<string?>> WaitForClaim,
    Func<PoolSync.Core.Crypto.PairingQr, CancellationToken, Task> Approve,
    Func<Guid, CancellationToken, Task> Reject);

/// <summary>One device as the Devices page lists it.</summary>
public sealed record DeviceRow(Guid Id, string Name, string Platform, string LastSeen, bool IsThis);

/// <summary>Undoes a subscription when disposed.</summary>
public sealed class Unsubscribe(Action undo) : IDisposable
{
    private Action? _undo = undo;

    /// <summary>
    /// Exchange takes the action out atomically, so undo runs at most once, even on repeated or
    /// concurrent Dispose.
    /// </summary>
    public void Dispose() => Interlocked.Exchange(ref _undo, null)?.Invoke();
}
