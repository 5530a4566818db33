using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using PoolSync.Client.Config;
using PoolSync.Client.CloudAccount;
using PoolSync.Client.Engine;
using PoolSync.Client.Mnemonic;
using PoolSync.Client.PairingWord;
using PoolSync.Client.Session;
using PoolSync.Desktop.Auth;
using PoolSync.Desktop.Config;
using PoolSync.Desktop.Discovery;
using PoolSync.Desktop.Fs;
using PoolSync.Desktop.Mdns;
using PoolSync.Desktop.Mirror;
using PoolSync.Desktop.Protocol;
using PoolSync.Desktop.Vault;
using PoolSync.Protocol;
using PoolSync.Windows.Services;
using PoolSync.Windows.Views;
using Wpf.Ui.Controls;
using NotificationType = PoolSync.Windows.Services.NotificationType;

namespace PoolSync.Windows.ViewModels;

public enum OnboardingStep
{
    Welcome,
    Choose,
    Register,
    ShowWords,
    ConfirmWords,
    Login,
    Recover,
    FindJwLibrary,
    Done,
}
