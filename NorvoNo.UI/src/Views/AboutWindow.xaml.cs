/*
 * Shows the program's version, taken from the informational version, else the assembly version,
 * else "unknown", and closes when the button is clicked.
 */
using System.Reflection;
using System.Windows;

namespace NorvoNo.UI.Views;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        var assembly = typeof(AboutWindow).Assembly;
        var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                      ?? assembly.GetName().Version?.ToString()
                      ?? "unknown";
        VersionText.Text = $"Version {version}";
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
