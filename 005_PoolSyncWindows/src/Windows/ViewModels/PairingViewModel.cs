using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using PoolSync.Client.CloudAccount;
using PoolSync.Client.Engine;
using PoolSync.Desktop.Protocol;

namespace PoolSync.Windows.ViewModels;

public enum PairingState
{
    None,
    ShowingQr,
    Claimed,
    Done,
    Expired,
}
