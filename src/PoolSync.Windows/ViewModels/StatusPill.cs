/*
 * Picks the short label and colour tone shown in the status pill, and builds its two-line tooltip
 * from the title and detail that StatusText.For produces.
 */
using PoolSync.Desktop.Sync;
using PoolSync.Windows.Resources;

namespace PoolSync.Windows.ViewModels;

public static class StatusPill
{
    public static (string Text, PillTone Tone) For(CoordinatorSnapshot snapshot)
    {
        var status = snapshot.Status;
        // Unlike the tray icon mapping, a kind missing here throws ArgumentOutOfRangeException
        // instead of falling back, so every new SyncStatusKind needs an arm. The Conflicts label
        // counts status.PendingChanges, not snapshot.Conflicts.Count.
        return status.Kind switch
        {
            SyncStatusKind.Synced => (Strings.Pill_Synced, PillTone.Green),
            SyncStatusKind.Syncing => (Strings.Pill_Syncing, PillTone.Blue),
            SyncStatusKind.WaitingForJwLibraryToClose or
                SyncStatusKind.WaitingForConfirmation or
                SyncStatusKind.FirstSyncConfirmation => (Strings.Pill_Waiting, PillTone.Orange),
            SyncStatusKind.Conflicts => (StatusText.Count("Pill_Conflicts", status.PendingChanges), PillTone.Amber),
            SyncStatusKind.MassDeletionGuard => (Strings.Pill_Guard, PillTone.Amber),
            SyncStatusKind.Paused => (Strings.Pill_Paused, PillTone.Gray),
            SyncStatusKind.Offline => (Strings.Pill_Offline, PillTone.Red),
            SyncStatusKind.SignedOut or
                SyncStatusKind.NotConfigured => (Strings.Pill_SignedOut, PillTone.Gray),
            SyncStatusKind.JwLibraryNotFound => (Strings.Pill_JwLibraryNotFound, PillTone.Orange),
            SyncStatusKind.UpdateRequired => (Strings.Pill_UpdateRequired, PillTone.Red),
            SyncStatusKind.Error => (Strings.Pill_Error, PillTone.Red),
            // The one error shown at a glance rather than on the detail sentence.
            SyncStatusKind.AccountFull => (Strings.Pill_AccountFull, PillTone.Red),
            _ => throw new ArgumentOutOfRangeException(nameof(snapshot), status.Kind, null),
        };
    }

    public static string Tooltip(CoordinatorSnapshot snapshot)
    {
        // The detail is either the status message for JwLibraryNotFound and Error or a fixed
        // per-state sentence; the title goes on the first line and the detail on the second.
        var text = StatusText.For(snapshot);
        return $"{text.Title}{Environment.NewLine}{text.Detail}";
    }
}
