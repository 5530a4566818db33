using System.Windows.Controls;
using PoolSync.Windows.ViewModels;

namespace PoolSync.Windows.Views;

/// <summary>Conflicts: the cards follow the coordinator while the page is shown.</summary>
public partial class ConflictsPage : UserControl
{
    private IDisposable? _subscription;

    public ConflictsPage(ConflictsViewModel viewModel, Func<Action, IDisposable> subscribe)
    {
        InitializeComponent();
        DataContext = viewModel;
        Loaded += (_, _) =>
        {
            _subscription ??= subscribe(viewModel.Refresh);
            viewModel.LoadCommand.Execute(null);
        };
        Unloaded += (_, _) =>
        {
            _subscription?.Dispose();
            _subscription = null;
        };
    }
}
