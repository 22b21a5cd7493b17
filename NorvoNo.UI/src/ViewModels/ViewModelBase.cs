using CommunityToolkit.Mvvm.ComponentModel;

namespace NorvoNo.UI.ViewModels;

/// <summary>
/// Base of the window view models: property change notification for bindings and for the
/// generated observable properties.
/// </summary>
public abstract class ViewModelBase : ObservableObject
{
}
