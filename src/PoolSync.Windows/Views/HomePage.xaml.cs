using System.Windows.Controls;
using PoolSync.Windows.ViewModels;

namespace PoolSync.Windows.Views;

/// <summary>Home: the status, the counts, the manual actions and the alerts that wait on the user.</summary>
public partial class HomePage : UserControl
{
    public HomePage(HomeViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
