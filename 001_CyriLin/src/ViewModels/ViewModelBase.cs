/*
 * Common base giving view models ObservableObject property change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace CyriLin.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
}
