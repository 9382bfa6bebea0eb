/*
 * One-way WPF binding converter that shows an element only when a bound count is zero, such as an
 * empty-list placeholder.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ADBDeviceManager.Converters;

public sealed class ZeroCountToVisibilityConverter : IValueConverter
{
    public object Convert(
        object? value,
        Type targetType,
        object? parameter,
        CultureInfo culture)
    {
        // Null or any non-int value, including a long, counts as zero and so shows the element.
        int count = value is int integer ? integer : 0;
        return count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(
        object? value,
        Type targetType,
        object? parameter,
        CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
