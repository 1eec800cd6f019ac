/*
 * Shared base for view models, adding change notification through ObservableObject.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace TaltaVio.Desktop.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
    protected ViewModelBase()
    {
    }
}
