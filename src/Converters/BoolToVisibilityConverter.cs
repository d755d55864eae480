/*
 * Maps a bool to Visible or Collapsed and back; a parameter of "Invert", in any letter case, flips
 * the result in both directions.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace Ember.Converters;

public class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        var invert = parameter is string s && s.Equals("Invert", StringComparison.OrdinalIgnoreCase);
        // Anything that is not a bool, null included, counts as false, so it gives Collapsed, or
        // Visible when inverted.
        var flag = value is bool b && b;
        if (invert) flag = !flag;
        return flag ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        var invert = parameter is string s && s.Equals("Invert", StringComparison.OrdinalIgnoreCase);
        // Only Visible reads as true; Hidden and Collapsed both read as false.
        var flag = value is Visibility v && v == Visibility.Visible;
        return invert ? !flag : flag;
    }
}
