/*
 * Maps a sync status kind to an icon name, and an icon name to a pack URI for a bundled .ico
 * asset; the two calls are used together, For's result going straight into UriFor.
 */
using PoolSync.Desktop.Sync;
using PoolSync.Windows.Resources;
using PoolSync.Windows.ViewModels;

namespace PoolSync.Windows.Tray;

/// <summary>Maps the coordinator's status to a tray icon and the words next to it.</summary>
public static class TrayIcons
{
    /// <summary>
    /// Kinds not listed, such as NotConfigured, fall back to "app", and six different failure kinds
    /// share the one "error" icon.
    /// </summary>
    public static string For(SyncStatusKind kind) => kind switch
    {
        SyncStatusKind.Synced => "synced",
        SyncStatusKind.Syncing => "syncing",
        SyncStatusKind.WaitingForJwLibraryToClose or
            SyncStatusKind.WaitingForConfirmation or
            SyncStatusKind.FirstSyncConfirmation => "waiting",
        SyncStatusKind.Conflicts or SyncStatusKind.MassDeletionGuard => "attention",
        SyncStatusKind.Paused => "paused",
        SyncStatusKind.Offline or
            SyncStatusKind.SignedOut or
            SyncStatusKind.JwLibraryNotFound or
            SyncStatusKind.UpdateRequired or
            SyncStatusKind.Error or
            SyncStatusKind.AccountFull => "error",
        _ => "app",
    };

    /// <summary>
    /// For example "paused" becomes .../Assets/paused.ico, so every name For returns needs a
    /// matching asset file.
    /// </summary>
    public static Uri UriFor(string name) =>
        new($"pack://application:,,,/PoolSyncLibrary;component/Assets/{name}.ico", UriKind.Absolute);
}
