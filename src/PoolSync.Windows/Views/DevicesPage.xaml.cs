using System.Windows.Controls;
using PoolSync.Windows.ViewModels;

namespace PoolSync.Windows.Views;

/// <summary>Devices: the list, removing one, and adding a phone by QR.</summary>
public partial class DevicesPage : UserControl
{
    public DevicesPage(DevicesViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        Loaded += (_, _) => viewModel.RefreshCommand.Execute(null);
    }
}
