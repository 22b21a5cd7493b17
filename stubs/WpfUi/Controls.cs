// Stands in for WPF-UI (Wpf.Ui.Controls), which is not served here: the backdrop kinds the tray
// app names at start.
namespace Wpf.Ui.Controls;

public enum WindowBackdropType
{
    Mica,
}
