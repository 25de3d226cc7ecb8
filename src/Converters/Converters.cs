/*
 * Supplies WPF binding converters: two map a bool to Visible or Collapsed, optionally inverted by
 * the string parameter "invert", and one picks an active or inactive brush for a rating star.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace GalteTia.Desktop.App.Converters;

public sealed class BooleanToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Anything other than a true bool, including null, counts as false, so the element
        // collapses unless inverted.
        var isTrue = value is bool b && b;
        if (parameter is string p && p.Equals("invert", StringComparison.OrdinalIgnoreCase))
        {
            isTrue = !isTrue;
        }

        return isTrue ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is Visibility vis)
        {
            // Only Visible maps back to true; Hidden, Collapsed and non-Visibility values all give
            // false.
            return vis == Visibility.Visible;
        }

        return false;
    }
}

public sealed class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var isTrue = value is bool b && b;
        if (parameter is string p && p.Equals("invert", StringComparison.OrdinalIgnoreCase))
        {
            isTrue = !isTrue;
        }

        return isTrue ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is Visibility vis)
        {
            return vis == Visibility.Visible;
        }

        return false;
    }
}

public sealed class RatingStarBrushConverter : IValueConverter
{
    /// <summary>
    /// Static, so every converter instance shares these two brush objects.
    /// </summary>
    private static readonly Brush ActiveBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFC84A"));
    private static readonly Brush InactiveBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6F86A3"));

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // The parameter is this star's position, and the star lights once the rating reaches it:
        // rating 3 lights stars "1" to "3" but not "4".
        var rating = value is int i ? i : 0;
        // A missing or non-numeric parameter becomes 0, so such a star lights for any non-negative
        // rating.
        var star = int.TryParse(parameter?.ToString(), out var p) ? p : 0;
        return rating >= star ? ActiveBrush : InactiveBrush;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // The bound rating is left unchanged if the binding writes back.
        return Binding.DoNothing;
    }
}
