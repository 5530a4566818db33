using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PoolSync.Client.Sync;
using PoolSync.Desktop.Sync;
using PoolSync.Protocol;
using Strings = PoolSync.Windows.Resources.Strings;

namespace PoolSync.Windows.ViewModels;

/// <summary>The Conflicts page: one card per conflict, each kept this way or that through the coordinator.</summary>
public sealed partial class ConflictsViewModel : ObservableObject
{
    private readonly Func<SyncCoordinator?> _coordinator;
    private readonly Func<string?> _thisDevice;
    private readonly Func<CancellationToken, Task<IReadOnlyList<DeviceDto>>> _devices;
    private readonly Func<Func<SyncCoordinator, CancellationToken, Task>, string, Task> _execute;
    private readonly Action<Exception>? _unexpected;
    /// <summary>
    /// This stays empty until LoadAsync succeeds, and cards built before then show no device names.
    /// </summary>
    private IReadOnlyDictionary<string, string> _deviceNames = new Dictionary<string, string>();

    public ConflictsViewModel(
        Func<SyncCoordinator?> coordinator,
        Func<string?> thisDevice,
        Func<CancellationToken, Task<IReadOnlyList<DeviceDto>>> devices,
        Func<Func<SyncCoordinator, CancellationToken, Task>, string, Task> execute,
        Action<Exception>? unexpected = null)
    {
        _coordinator = coordinator;
        _thisDevice = thisDevice;
        _devices = devices;
        _execute = execute;
        _unexpected = unexpected;
        // IsEmpty is computed, so every change to Cards must raise its notification here.
        Cards.CollectionChanged += (_, _) => OnPropertyChanged(nameof(IsEmpty));
    }

    public ObservableCollection<ConflictCardViewModel> Cards { get; } = [];

    public bool IsEmpty => Cards.Count == 0;

    [ObservableProperty] private string? _error;

    /// <summary>Rebuilds the cards from the coordinator's latest snapshot.</summary>
    public void Refresh()
    {
        var coordinator = _coordinator();
        // The cards are cleared before the coordinator check, so with no coordinator the page
        // shows empty.
        Cards.Clear();
        if (coordinator is null) return;
        foreach (var conflict in coordinator.Current.Conflicts)
            Cards.Add(new ConflictCardViewModel(conflict, _thisDevice() ?? "", _deviceNames, coordinator.Find));
    }

    /// <summary>Learns the other devices' names (for "edited on …"), then refreshes.</summary>
    [RelayCommand]
    private async Task LoadAsync()
    {
        Error = null;
        try
        {
            var devices = await _devices(CancellationToken.None).ConfigureAwait(true);
            // A duplicate device id throws here and ends in the generic error branch.
            _deviceNames = devices.ToDictionary(d => d.Id.ToString(), d => d.Name);
        }
        catch (PoolSync.Core.SyncServerException)
        {
            Error = Strings.Page_Error_Offline;
        }
        catch (Exception ex)
        {
            Error = Strings.Page_Error_Generic;
            _unexpected?.Invoke(ex);
        }
        // Refresh runs even after a failure, so conflicts still show, using whatever names were
        // learned before.
        Refresh();
    }

    [RelayCommand]
    private Task KeepThisAsync(ConflictCardViewModel card) => ResolveAsync(card, ConflictChoice.KeepCurrent);

    [RelayCommand]
    private Task KeepOtherAsync(ConflictCardViewModel card) => ResolveAsync(card, ConflictChoice.KeepOther);

    [RelayCommand]
    private Task KeepBothAsync(ConflictCardViewModel card) => ResolveAsync(card, ConflictChoice.KeepBoth);

    [RelayCommand]
    private Task NewestForAllAsync() => _execute((c, ct) => c.ResolveAllNewestAsync(ct), "manter o mais novo em todos");

    /// <summary>
    /// Only card.Key is captured. The resolution goes through whichever coordinator _execute
    /// supplies.
    /// </summary>
    private Task ResolveAsync(ConflictCardViewModel card, ConflictChoice choice)
        => _execute((c, ct) => c.ResolveConflictAsync(card.Key, choice, ct), "resolver conflito");
}
