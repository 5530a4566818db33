/*
 * Names the app's four pages; their values follow declaration order from zero.
 */
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using PoolSync.Windows.ViewModels;

namespace PoolSync.Windows.Views;

public enum AppPage { Home, Conflicts, Devices, Settings }
