/*
 * Turns successive coordinator snapshots into toast (title, text) pairs, remembering across calls
 * the last conflict count, the device IDs already announced and the last settled status. One
 * instance must therefore see every snapshot in order. A rise in conflicts, each unseen device and
 * entry into one of the Announced statuses each raise a toast.
 */
using PoolSync.Desktop.Sync;
using PoolSync.Windows.Resources;
using PoolSync.Windows.ViewModels;

namespace PoolSync.Windows.Tray;

/// <summary>One toast for new conflicts and one per first connection.</summary>
public sealed class TrayNotifier
{
    /// Statuses announced once when they are entered: say what happened.
    private static readonly SyncStatusKind[] Announced =
    [
        SyncStatusKind.WaitingForJwLibraryToClose,
        SyncStatusKind.UpdateRequired,
        SyncStatusKind.AccountFull,
        SyncStatusKind.MassDeletionGuard,
    ];

    /// <summary>
    /// HashSet.Add returns false for a repeated Id, so a device still listed in later snapshots is
    /// announced only once.
    /// </summary>
    private readonly HashSet<Guid> _devicesShown = new();
    /// <summary>
    /// Null until the first non-Syncing snapshot; Syncing is never stored here.
    /// </summary>
    private SyncStatusKind? _lastSettled;
    private int _lastConflicts;

    /// <summary>The toasts this snapshot raises, as (title, text) pairs.</summary>
    public IReadOnlyList<(string Title, string Text)> Next(CoordinatorSnapshot snapshot)
    {
        var toasts = new List<(string, string)>();

        // Only a rise toasts: 2 then 3 gives one toast saying 3; 3 then 1 gives none, but the
        // baseline drops, so a later 2 toasts again.
        if (snapshot.Conflicts.Count > _lastConflicts)
            toasts.Add((Strings.Notify_NewConflicts, StatusText.Count("Notify_NewConflicts_Text", snapshot.Conflicts.Count)));
        _lastConflicts = snapshot.Conflicts.Count;

        foreach (var device in snapshot.NewDevices)
            if (_devicesShown.Add(device.Id))
                toasts.Add((Strings.Notify_NewDevice, StatusText.Format(Strings.Home_NewDevice, device.Name, StatusText.Platform(device.Platform))));

        // A sync in progress is not a settled state.
        if (snapshot.Status.Kind is SyncStatusKind.Syncing)
            return toasts;

        // Because Syncing returns early without updating _lastSettled, Waiting, then Syncing, then
        // Waiting again does not repeat the toast.
        if (snapshot.Status.Kind == _lastSettled || !Announced.Contains(snapshot.Status.Kind))
        {
            _lastSettled = snapshot.Status.Kind;
            return toasts;
        }

        _lastSettled = snapshot.Status.Kind;
        // The default arm covers UpdateRequired, the only Announced kind left after the three
        // named arms.
        toasts.Add((
            StatusText.For(snapshot).Title,
            snapshot.Status.Kind switch
            {
                SyncStatusKind.WaitingForJwLibraryToClose => Strings.Notify_Waiting_Text,
                SyncStatusKind.MassDeletionGuard => Strings.Notify_MassDeletion_Text,
                SyncStatusKind.AccountFull => Strings.StatusDetail_AccountFull,
                _ => Strings.Notify_UpdateRequired_Text,
            }));
        return toasts;
    }
}
