/*
 * Exposes one observable greeting string, with its bindable property generated by the toolkit.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PelveNex.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    [ObservableProperty]
    private string _greeting = "Welcome to SolveMex Microscope";
}
