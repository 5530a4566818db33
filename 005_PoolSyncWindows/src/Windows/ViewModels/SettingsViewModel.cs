using Microsoft.Win32;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PoolSync.Client.CloudAccount;
using Wpf.Ui.Controls;
using System.Windows;
namespace PoolSync.Windows.ViewModels;

public enum PillTone
{
    Green,
    Blue,
    Amber,
    Orange,
    Gray,
    Red,
}
