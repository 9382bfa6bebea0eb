/*
 * WPF binding converter that negates a boolean in both directions.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace ADBDeviceManager.Converters;

public sealed class InverseBooleanConverter : IValueConverter
{
    /// <summary>
    /// A null or non-bool value converts to true.
    /// </summary>
    public object Convert(
        object? value,
        Type targetType,
        object? parameter,
        CultureInfo culture) => value is not bool b || !b;

    /// <summary>
    /// Only a false bool converts back to true; null or non-bool gives false.
    /// </summary>
    public object ConvertBack(
        object? value,
        Type targetType,
        object? parameter,
        CultureInfo culture) => value is bool b && !b;
}
