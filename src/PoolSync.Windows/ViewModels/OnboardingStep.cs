/*
 * Lists the stages of the onboarding flow as enum values, declared from Welcome to Done; their
 * numeric values follow declaration order, starting at zero.
 */
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using PoolSync.Protocol;
using PoolSync.Windows.Services;
using PoolSync.Windows.Views;
using Wpf.Ui.Controls;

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
