// Stands in for WPF-UI (Wpf.Ui.Appearance), which is not served here. It keeps only what the tray
// app calls at start: an accent colour, a light or dark theme (Unknown follows the Windows app
// theme), and the theme brushes the views look up by key. Window backdrops (Mica) are not drawn: no window of the
// app is a WPF-UI window.
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;

namespace Wpf.Ui.Appearance;

public enum ApplicationTheme
{
    Unknown,
    Dark,
    Light,
}

public static class ApplicationAccentColorManager
{
    private static Color? _accent;

    /// <summary>
    /// Sets <c>SystemAccentColor</c> and <c>SystemAccentColorBrush</c> in the application
    /// resources. On a dark theme the brush is a lighter shade of the colour so it stays readable.
    /// The colour is kept so a later theme change re-derives the brush from it. The two flags are
    /// taken for the call form only: the colour is used as given.
    /// </summary>
    public static void Apply(
        Color systemAccent,
        ApplicationTheme applicationTheme = ApplicationTheme.Light,
        bool systemGlassColor = false,
        bool followSystemAccent = false)
    {
        _accent = systemAccent;
        var resources = Application.Current?.Resources;
        if (resources is null)
        {
            return;
        }

        var theme = ApplicationThemeManager.Resolve(applicationTheme);
        var shade = theme == ApplicationTheme.Dark ? Lighten(systemAccent, 0.4) : systemAccent;
        resources["SystemAccentColor"] = systemAccent;
        var brush = new SolidColorBrush(shade);
        brush.Freeze();
        resources["SystemAccentColorBrush"] = brush;
    }

    internal static void Reapply(ApplicationTheme theme)
    {
        if (_accent is { } accent)
        {
            Apply(accent, theme);
        }
    }

    private static Color Lighten(Color c, double amount) => Color.FromRgb(
        (byte)(c.R + (255 - c.R) * amount),
        (byte)(c.G + (255 - c.G) * amount),
        (byte)(c.B + (255 - c.B) * amount));
}

public static class ApplicationThemeManager
{
    /// <summary>The theme last applied, after Unknown is resolved to the Windows app theme.</summary>
    public static ApplicationTheme Current { get; private set; } = ApplicationTheme.Light;

    /// <summary>
    /// Applies the theme to every <see cref="Markup.ThemesDictionary"/> merged into the application
    /// resources, and, with <paramref name="updateAccent"/>, derives the accent brush for it again.
    /// </summary>
    public static void Apply(
        ApplicationTheme applicationTheme,
        Controls.WindowBackdropType backgroundEffect = Controls.WindowBackdropType.Mica,
        bool updateAccent = true)
    {
        Current = Resolve(applicationTheme);

        var resources = Application.Current?.Resources;
        if (resources is not null)
        {
            foreach (var dictionary in resources.MergedDictionaries.OfType<Markup.ThemesDictionary>())
            {
                dictionary.Theme = Current;
            }
        }

        if (updateAccent)
        {
            ApplicationAccentColorManager.Reapply(Current);
        }
    }

    /// <summary>
    /// Unknown becomes the Windows app theme (HKCU ...\Themes\Personalize, AppsUseLightTheme = 0
    /// means dark); Light when that cannot be read. Other values are returned as they are.
    /// </summary>
    internal static ApplicationTheme Resolve(ApplicationTheme theme)
    {
        if (theme != ApplicationTheme.Unknown)
        {
            return theme;
        }

        try
        {
            var value = Registry.GetValue(
                @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
                "AppsUseLightTheme",
                null);
            return value is 0 ? ApplicationTheme.Dark : ApplicationTheme.Light;
        }
        catch (Exception ex) when (ex is PlatformNotSupportedException or System.Security.SecurityException or System.IO.IOException)
        {
            return ApplicationTheme.Light;
        }
    }
}
