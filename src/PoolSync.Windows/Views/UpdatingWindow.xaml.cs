using System.Windows;

namespace PoolSync.Windows.Views;

/// <summary>Shown while the app closes to install an update.</summary>
public partial class UpdatingWindow : Window
{
    public UpdatingWindow() => InitializeComponent();
}
