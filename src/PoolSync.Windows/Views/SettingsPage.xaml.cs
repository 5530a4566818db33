using System.Windows.Controls;
using PoolSync.Windows.ViewModels;

namespace PoolSync.Windows.Views;

/// <summary>Settings: startup, applying, the account, backups, local data and updates.</summary>
public partial class SettingsPage : UserControl
{
    public SettingsPage(SettingsViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        Loaded += (_, _) => viewModel.Refresh();
    }
}
