using System.Windows;
using System.Windows.Controls;
using H.NotifyIcon;
using PoolSync.Desktop.Sync;
using PoolSync.Windows.Resources;
using PoolSync.Windows.Services;
using PoolSync.Windows.ViewModels;
using PoolSync.Windows.Views;

namespace PoolSync.Windows.Tray;

/// <summary>The colour badge next to the leaf, and the quick menu.</summary>
public sealed class TrayIconController : IDisposable
{
    /// <summary>
    /// Longer titles are cut to 119 characters plus an ellipsis, 120 in all, which stays under the
    /// shell's tray tooltip limit.
    /// </summary>
    private const int MaxToolTip = 120;

    private readonly AppHost _host;
    private readonly Action<AppPage> _showWindow;
    private readonly NotificationService _notifications;
    /// <summary>
    /// The notifier remembers what was already announced, so each Update toasts only what is new.
    /// </summary>
    private readonly TrayNotifier _notifier = new();
    private readonly TaskbarIcon _icon;
    private readonly MenuItem _status;
    private readonly MenuItem _configure;
    private readonly MenuItem _syncNow;
    private readonly MenuItem _conflicts;
    private readonly MenuItem _addPhone;
    private readonly MenuItem _pause;
    private readonly MenuItem _update;

    private string? _iconName;
    private bool _disposed;

    public TrayIconController(
        AppHost host,
        Action<AppPage> showWindow,
        Action configure,
        Action exit,
        NotificationService notifications,
        Action? restartForUpdate = null)
    {
        _host = host;
        _showWindow = showWindow;
        _notifications = notifications;

        _status = new MenuItem { IsEnabled = false };
        _configure = Item(Strings.Tray_Configure, configure);
        // With no loop the click does nothing. Update also disables this item while there is no
        // coordinator.
        _syncNow = Item(Strings.Tray_SyncNow, () => _host.Loop?.SyncNow());
        // The conflicts, pause and update headers stay empty here because Update fills them in.
        _conflicts = Item("", () => _showWindow(AppPage.Conflicts));
        _addPhone = Item(Strings.Tray_AddPhone, () => _showWindow(AppPage.Devices));
        _pause = Item("", TogglePause);
        // Click = restart into the new version. VelopackApp.Run is
        // the re-entry point: it applies and relaunches.
        _update = Item("", () => restartForUpdate?.Invoke());

        var menu = new ContextMenu();

        menu.Items.Add(_status);
        menu.Items.Add(_update);
        menu.Items.Add(_configure);
        menu.Items.Add(new Separator());
        menu.Items.Add(_syncNow);
        menu.Items.Add(_conflicts);
        menu.Items.Add(_addPhone);
        menu.Items.Add(_pause);
        menu.Items.Add(Item(Strings.Tray_OpenBackups, OpenBackups));
        menu.Items.Add(Item(Strings.Tray_Settings, () => _showWindow(AppPage.Settings)));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item(Strings.Tray_Exit, exit));

        _icon = new TaskbarIcon
        {
            ContextMenu = menu,
            // A left click opens the window rather than waiting out the double-click window.
            NoLeftClickDelay = true,
        };
        _icon.TrayLeftMouseUp += (_, _) => _showWindow(AppPage.Home);

        // Update runs before ForceCreate, so the icon first appears with its status image and
        // tooltip.
        Update();
        // Create the taskbar icon before the window opens. H.NotifyIcon normally creates it lazily
        // after the current setup turn; a short-lived packaged window could otherwise close between
        // the host being ready and AppWindow first activation, leaving no visible recovery surface.
        _icon.ForceCreate(false);
        // Toasts raised by the first Update above were dropped, because no icon was attached yet.
        // The notifier still counts them as shown.
        notifications.Attach(_icon);
        // Every later snapshot change refreshes the icon, the menu and the toasts.
        host.CoordinatorChanged += Update;
    }

    private void Update()
    {
        var snapshot = _host.Current;
        var kind = snapshot.Status.Kind;
        var (title, _) = StatusText.For(snapshot);
        _icon.ToolTipText = title.Length > MaxToolTip ? title[..(MaxToolTip - 1)] + "…" : title;

        var name = TrayIcons.For(kind);
        // The image is reloaded only when the icon name changes, not on every snapshot.
        if (name != _iconName)
        {
            _iconName = name;
            _icon.IconSource = new System.Windows.Media.Imaging.BitmapImage(TrayIcons.UriFor(name));
        }

        var signedIn = _host.Account.IsSignedIn;
        var inSync = _host.Coordinator is not null;

        // The link entry is only offered while signed out.
        _configure.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        _status.Header = title;
        _syncNow.IsEnabled = inSync;
        _conflicts.Header = StatusText.Format(Strings.Tray_Conflicts, snapshot.Conflicts.Count);
        _conflicts.IsEnabled = snapshot.Conflicts.Count > 0;
        _addPhone.IsEnabled = signedIn;
        // Pause and Resume share one item, and its label follows the current status.
        _pause.Header = kind == SyncStatusKind.Paused ? Strings.Tray_Resume : Strings.Tray_Pause;
        _pause.IsEnabled = inSync;
        var update = _host.UpdateReadyVersion;
        _update.Visibility = update is null ? Visibility.Collapsed : Visibility.Visible;
        if (update is not null)
            _update.Header = StatusText.Format(Strings.Tray_Update, update);

        foreach (var (toastTitle, text) in _notifier.Next(snapshot))
            _notifications.Show(toastTitle, text);
    }

    /// <summary>
    /// Fire-and-forget: the menu click does not wait for the pause or resume to finish.
    /// </summary>
    private void TogglePause() => _ = _host.TogglePauseAsync();

    private void OpenBackups() => _host.OpenBackupsFolder();

    private static MenuItem Item(string header, Action onClick)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => onClick();
        return item;
    }

    public void Dispose()
    {
        // A second Dispose returns here without touching the icon again.
        if (_disposed)
            return;

        _disposed = true;
        // The controller's lifetime is the application's, and the host outlives the
        // tray icon on every disposal path. The handler must go with the icon.
        _host.CoordinatorChanged -= Update;
        _icon.Dispose();
    }
}
