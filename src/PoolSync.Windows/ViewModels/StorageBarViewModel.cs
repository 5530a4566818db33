using System.Net.Http;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using PoolSync.Client.Account;
using PoolSync.Core;
using PoolSync.Desktop.Sync;
using PoolSync.Protocol;
using PoolSync.Windows.Resources;

namespace PoolSync.Windows.ViewModels;

/// <summary>
/// The account's storage bar on Home. Hidden until the first response
/// lands; refreshed after every real sync drain, but not while the idle poller
/// answered "nothing to do", which would refresh every five minutes.
/// </summary>
public sealed partial class StorageBarViewModel : ObservableObject
{
    /// <summary>Accent blue, warning orange, critical red.</summary>
    private static readonly Brush Normal = Freeze(Color.FromRgb(0x00, 0x67, 0xC0));
    private static readonly Brush Warning = Freeze(Color.FromRgb(0xF9, 0x73, 0x16));
    private static readonly Brush Critical = Freeze(Color.FromRgb(0xE5, 0x48, 0x4D));

    private readonly Func<CancellationToken, Task<StorageResponse>> _fetch;
    private readonly Action<Exception>? _unexpected;

    /// Latest request wins: a slow answer cannot overwrite a newer one.
    private int _requests;
    private bool _seen;
    private DateTimeOffset? _lastSyncAt;
    private SyncStatusKind _lastKind;

    [ObservableProperty] private bool show;
    [ObservableProperty] private string text = "";
    [ObservableProperty] private double fraction;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(BarBrush))] private StorageLevel level;

    public StorageBarViewModel(Func<CancellationToken, Task<StorageResponse>> fetch, Action<Exception>? unexpected = null)
    {
        _fetch = fetch;
        _unexpected = unexpected;
    }

    public Brush BarBrush => Level switch
    {
        StorageLevel.Critical => Critical,
        StorageLevel.Warning => Warning,
        _ => Normal,
    };

    /// <summary>Asks the account for its usage. Any failure just hides the bar.</summary>
    public async Task RefreshAsync()
    {
        var request = ++_requests;
        StorageUsage? usage = null;

        try
        {
            var response = await _fetch(CancellationToken.None).ConfigureAwait(true);
            usage = response is null ? null : StorageUsage.From(response);
        }
        catch (Exception ex) when (ex is SyncServerException or HttpRequestException or OperationCanceledException)
        {
            // A 404, a dead network, a cancelled poll: indistinguishable here, and none of
            // them is worth telling the user about a bar that is simply not there.
        }
        catch (Exception ex)
        {
            // Anything else is a bug in the render path (e.g. a missing resource key), not a
            // server answer. Swallowing it would leave the bar silently gone during dogfood.
            _unexpected?.Invoke(ex);
        }

        if (request != _requests)
            return;

        if (usage is null)
        {
            Show = false;
            return;
        }

        Text = usage.Text(Strings.Storage_Used);
        Fraction = usage.Fraction;
        Level = usage.Level;
        Show = true;
    }

    /// <summary>
    /// Coordinator hook: refresh when a sync actually moved data - a number needs to be
    /// live behind the screen, and with a phone paired this fires every few minutes.
    ///
    /// It does not fire every cycle: the idle poller answers a no-op without touching
    /// <see cref="CoordinatorSnapshot.LastSyncAt"/>, so "nothing to do" costs no request.
    /// A transition into AccountFull is kept on top of that - the call that creates the
    /// record is exactly the one the throttle hides.
    /// </summary>
    public Task OnSnapshotAsync(CoordinatorSnapshot snapshot)
    {
        var kind = snapshot.Status.Kind;
        var settled = _seen
            && (snapshot.LastSyncAt != _lastSyncAt || (kind == SyncStatusKind.AccountFull && _lastKind != kind));

        _seen = true;
        _lastSyncAt = snapshot.LastSyncAt;
        if (kind != SyncStatusKind.Syncing)
            _lastKind = kind;

        return settled ? RefreshAsync() : Task.CompletedTask;
    }

    private static Brush Freeze(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
