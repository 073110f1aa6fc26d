/*
 * Shared base giving every view model change notification through the toolkit's ObservableObject.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PelveNex.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
}
