// Stands in for WPF-UI (Wpf.Ui.Markup), which is not served here: the two resource dictionaries
// the tray app merges at start.
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Appearance;

namespace Wpf.Ui.Markup;

/// <summary>
/// Holds the status brushes of the chosen theme under the Windows 11 resource keys the views use:
/// SystemFillColorCriticalBrush, SystemFillColorCautionBrush, SystemFillColorNeutralBrush.
/// Unknown follows the Windows app theme.
/// </summary>
public sealed class ThemesDictionary : ResourceDictionary
{
    private ApplicationTheme _theme = ApplicationTheme.Unknown;

    public ThemesDictionary()
    {
        Fill(ApplicationThemeManager.Resolve(_theme));
    }

    public ApplicationTheme Theme
    {
        get => _theme;
        set
        {
            _theme = value;
            Fill(ApplicationThemeManager.Resolve(value));
        }
    }

    private void Fill(ApplicationTheme theme)
    {
        var dark = theme == ApplicationTheme.Dark;
        this["SystemFillColorCriticalBrush"] = Brush(dark ? Color.FromRgb(0xFF, 0x99, 0xA4) : Color.FromRgb(0xC4, 0x2B, 0x1C));
        this["SystemFillColorCautionBrush"] = Brush(dark ? Color.FromRgb(0xFC, 0xE1, 0x00) : Color.FromRgb(0x9D, 0x5D, 0x00));
        this["SystemFillColorNeutralBrush"] = Brush(dark ? Color.FromArgb(0x8B, 0xFF, 0xFF, 0xFF) : Color.FromArgb(0x72, 0x00, 0x00, 0x00));
    }

    private static SolidColorBrush Brush(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}

/// <summary>
/// WPF-UI's control styles. The app's views use the stock WPF controls, so this dictionary is
/// empty.
/// </summary>
public sealed class ControlsDictionary : ResourceDictionary
{
}
