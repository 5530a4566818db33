using System.Globalization;
using System.Windows;
using System.Windows.Data;
using PoolSync.Windows.Services;

namespace PoolSync.Windows.Views;

/// <summary>Visible when the bound value (a step, a state, a bool) reads as the converter parameter; true for a bool target.</summary>
public sealed class VisibleWhen : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var match = string.Equals(value?.ToString(), parameter as string, StringComparison.Ordinal);
        return targetType == typeof(bool) ? match : match ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>The pairing QR drawn from its text.</summary>
public sealed class QrCode : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is string { Length: > 0 } payload ? QrImage.Render(payload) : null;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
}
