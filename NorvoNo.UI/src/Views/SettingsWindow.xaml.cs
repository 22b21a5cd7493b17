/*
 * Loads the settings window's XAML; nothing else is done in code.
 */
using System.Windows;

namespace NorvoNo.UI.Views;

/// <summary>Settings, bound to SettingsViewModel.</summary>
public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
    }
}
