using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using PoolSync.Windows.Resources;
using PoolSync.Windows.ViewModels;

namespace PoolSync.Windows.Views;

/// <summary>First run: one panel per <see cref="OnboardingStep"/>. It can't be closed while the 24 words are on
/// screen or a call is running.</summary>
public partial class OnboardingWindow : Window
{
    private bool _exiting;

    public OnboardingWindow(OnboardingViewModel viewModel)
    {
        ViewModel = viewModel;
        InitializeComponent();
        DataContext = viewModel;
        // A password never stays in a box the user left.
        viewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(OnboardingViewModel.Step))
                foreach (var box in new[] { RegisterPassword, RegisterConfirm, LoginPassword, RecoverPassword, RecoverConfirm })
                    box.Clear();
        };
    }

    public OnboardingViewModel ViewModel { get; }

    private void OnPassword(object sender, RoutedEventArgs e)
    {
        var box = (PasswordBox)sender;
        if (Equals(box.Tag, "confirm")) ViewModel.PasswordConfirm = box.Password;
        else ViewModel.Password = box.Password;
    }

    public void CloseForExit()
    {
        _exiting = true;
        Close();
    }

    public async Task<bool> ConfirmExitAsync()
    {
        var box = new Wpf.Ui.Controls.MessageBox
        {
            Owner = this, Title = Strings.Onboarding_Exit_Title, Content = Strings.Onboarding_Exit_Text,
            PrimaryButtonText = Strings.Onboarding_Exit_Confirm, CloseButtonText = Strings.Dialog_Cancel,
        };
        return await box.ShowDialogAsync().ConfigureAwait(true) == Wpf.Ui.Controls.MessageBoxResult.Primary;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!_exiting && !ViewModel.CanClose)
        {
            e.Cancel = true;
            ViewModel.Error = ViewModel.Busy ? Strings.Onboarding_CloseBusy : Strings.Onboarding_CloseBlocked;
        }
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        ViewModel.Cancel();
        base.OnClosed(e);
    }
}
