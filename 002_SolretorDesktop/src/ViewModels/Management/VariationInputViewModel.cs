/*
 * Holds one variation's name and delta text as bindable strings. Removing it is delegated to the
 * owner, through the callback passed to the constructor.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Solretor.Desktop.ViewModels.Management;

public sealed partial class VariationInputViewModel : ObservableObject
{
[ObservableProperty] private string name;
[ObservableProperty] private string deltaText;

public VariationInputViewModel(Action<VariationInputViewModel> remove)
{
this.name = string.Empty;
this.deltaText = string.Empty;
this.RemoveCommand = new RelayCommand(() => remove(this));
}

public IRelayCommand RemoveCommand { get; }
}
