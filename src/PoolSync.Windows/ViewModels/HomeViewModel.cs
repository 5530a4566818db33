/*
 * Turns the host's current coordinator snapshot into text and flags for the dashboard, and exposes
 * the manual actions as commands. Refresh runs once in the constructor and again on every
 * CoordinatorChanged event from the host, recomputing every displayed value from the snapshot, the
 * account and the saved settings. The commands forward to the host, the sync loop or the
 * coordinator. Commands that need the user's consent ask through the injected confirm callback
 * first.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PoolSync.Desktop.Sync;
using PoolSync.Protocol;
using PoolSync.Windows.Views;
using Wpf.Ui.Controls;
using Strings = PoolSync.Windows.Resources.Strings;

namespace PoolSync.Windows.ViewModels;

/// <summary>Painel: estado, ações manuais e alertas.</summary>
public sealed partial class HomeViewModel : ObservableObject
{
    private readonly AppHost _host;
    /// <summary>
    /// Takes a title, a message and a confirm-button label, and resolves to true only when the user
    /// accepts.
    /// </summary>
    private readonly Func<string, string, string, Task<bool>> _confirm;
    private readonly Action<AppPage> _navigate;

    public HomeViewModel(
        AppHost host,
        Func<string, string, string, Task<bool>> confirm,
        Action<AppPage> navigate,
        StorageBarViewModel? storage = null)
    {
        _host = host;
        _confirm = confirm;
        _navigate = navigate;
        Storage = storage;
        host.CoordinatorChanged += Refresh;
        Refresh();
    }

    /// <summary>Faixa de armazenamento; pode ser null.</summary>
    public StorageBarViewModel? Storage { get; }

    /// <summary>
    /// The toolkit generates a public notifying property from each field, such as Title from
    /// _title; the view binds to those properties.
    /// </summary>
    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string _detail = "";
    [ObservableProperty] private string _lastSync = "";
    [ObservableProperty] private string _itemCount = "";
    [ObservableProperty] private bool _showCounts;
    [ObservableProperty] private bool _showFirstSync;
    [ObservableProperty] private bool _showMassDeletion;
    [ObservableProperty] private string _massDeletionText = "";
    [ObservableProperty] private bool _showApplyNow;
    [ObservableProperty] private bool _showNewDevices;
    [ObservableProperty] private string _newDevicesText = "";
    [ObservableProperty] private bool _showWordsWarning;
    [ObservableProperty] private bool _showSkipped;
    [ObservableProperty] private string _skippedText = "";
    [ObservableProperty] private bool _canAct;
    [ObservableProperty] private string _pauseLabel = Strings.Home_Action_Pause;
    [ObservableProperty] private SymbolRegular _pauseSymbol = SymbolRegular.Pause24;

    /// <summary>
    /// Rebuilds all visible state from one snapshot read, so the values on screen always come from
    /// the same coordinator state.
    /// </summary>
    public void Refresh()
    {
        CoordinatorSnapshot snapshot = _host.Current;
        SyncStatusKind kind = snapshot.Status.Kind;

        (Title, Detail) = StatusText.For(snapshot);
        ShowCounts = _host.Coordinator is not null;
        // Actions need both a coordinator and a loop. Counts need only the coordinator.
        CanAct = _host.Coordinator is not null && _host.Loop is not null;
        // A Paused status turns the button into Resume with the Play24 icon. Any other status
        // shows Pause with Pause24.
        PauseLabel = kind == SyncStatusKind.Paused ? Strings.Home_Action_Resume : Strings.Home_Action_Pause;
        PauseSymbol = kind == SyncStatusKind.Paused ? SymbolRegular.Play24 : SymbolRegular.Pause24;

        LastSync = StatusText.Format(Strings.Home_LastSync,
            snapshot.LastSyncAt is { } at ? at.ToLocalTime().ToString("g", StatusText.Culture) : Strings.Home_NeverSynced);
        ItemCount = StatusText.Count("Home_ItemCount", snapshot.RecordCount);

        ShowFirstSync = kind == SyncStatusKind.FirstSyncConfirmation;
        ShowMassDeletion = kind == SyncStatusKind.MassDeletionGuard;
        // The summary is built whatever the status is; ShowMassDeletion alone decides whether it
        // appears.
        MassDeletionText = StatusText.GuardSummary(snapshot.Status.Guard);
        ShowApplyNow = kind == SyncStatusKind.WaitingForConfirmation;

        ShowNewDevices = snapshot.NewDevices.Count > 0;
        NewDevicesText = string.Join(Environment.NewLine,
            snapshot.NewDevices.Select(d => StatusText.Format(Strings.Home_NewDevice, d.Name, StatusText.Platform(d.Platform))));

        // Reads the saved settings on every refresh, so an acknowledgement saved elsewhere hides
        // the warning on the next refresh.
        ShowWordsWarning = _host.Account.IsSignedIn &&
            !_host.Settings.Load().RecoveryWordsConfirmed;

        // With 3 skipped packages the banner shows and the count 3 is formatted into Home_Skipped.
        ShowSkipped = snapshot.SkippedPackages > 0;
        SkippedText = StatusText.Format(Strings.Home_Skipped, snapshot.SkippedPackages);
    }

    [RelayCommand]
    private void SyncNow() => _host.Loop?.SyncNow();

    [RelayCommand]
    private Task TogglePauseAsync() => _host.TogglePauseAsync();

    [RelayCommand]
    private void OpenBackups() => _host.OpenBackupsFolder();

    [RelayCommand]
    private Task ConfirmFirstSyncAsync() =>
        _host.ExecuteAsync((c, ct) => c.ConfirmFirstSyncAsync(ct), "juntar tudo");

    [RelayCommand]
    private Task RestoreFromAccountAsync() =>
        _host.ExecuteAsync((c, ct) => c.RestoreFromAccountAsync(ct), "restaurar a partir da conta");

    [RelayCommand]
    private async Task ConfirmDeletionsAsync()
    {
        // Mass deletion runs only after an explicit yes. Declining leaves the guard state
        // unchanged.
        bool confirmed = await _confirm.Invoke(
            Strings.Home_Guard_ConfirmTitle, Strings.Home_Guard_ConfirmText, Strings.Home_Guard_Confirm);
        if (confirmed)
        {
            await _host.ExecuteAsync((c, ct) => c.ConfirmMassDeletionAsync(ct), "confirmar exclusões");
        }
    }

    [RelayCommand]
    private Task ApplyNowAsync() =>
        _host.ExecuteAsync((c, ct) => c.ApplyPendingNowAsync(ct), "aplicar agora");

    [RelayCommand]
    private void ViewDevices() => _navigate(AppPage.Devices);

    [RelayCommand]
    private void AcknowledgeWords()
    {
        // Copies the loaded record with only the flag changed, so other saved settings are kept.
        // The flag is hidden at once rather than waiting for the next refresh.
        _host.Settings.Save(_host.Settings.Load() with { RecoveryWordsConfirmed = true });
        ShowWordsWarning = false;
    }

    [RelayCommand]
    private void AcknowledgeNewDevices() => _host.Coordinator?.AcknowledgeNewDevices();
}
