/*
 * Two WPF binding converters map a bool to a Visibility and back, one directly and one inverted.
 * Only a boxed true counts as true, so null or non-bool input gives the "false" result.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace NorvoNo.UI.Converters;

[ValueConversion(typeof(bool), typeof(Visibility))]
public sealed class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is true ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Hidden counts as not visible here, so it converts back to false, the same as Collapsed.
        return value is Visibility.Visible;
    }
}

[ValueConversion(typeof(bool), typeof(Visibility))]
public sealed class InverseBoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is true ? Visibility.Collapsed : Visibility.Visible;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only Collapsed converts back to true; Visible and Hidden both give false.
        return value is Visibility.Collapsed;
    }
}
