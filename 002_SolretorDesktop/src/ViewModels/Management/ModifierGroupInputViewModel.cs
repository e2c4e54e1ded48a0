/*
 * Edits one modifier group: a name, minimum and maximum inputs, a required flag, and a list of
 * option editors. Each option row removes itself through a callback that takes it out of Options.
 * The group removes itself through the callback its owner passes in.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Solretor.Desktop.ViewModels.Management;

public sealed partial class ModifierGroupInputViewModel : ObservableObject
{
[ObservableProperty] private string name;
[ObservableProperty] private decimal? minInput;
[ObservableProperty] private decimal? maxInput;
[ObservableProperty] private bool required;

public ModifierGroupInputViewModel(Action<ModifierGroupInputViewModel> remove)
{
this.name = string.Empty;
// A new group starts with a minimum of 0 and a maximum of 1.
this.MinInput = 0;
this.MaxInput = 1;
this.RemoveCommand = new RelayCommand(() => remove(this));
this.AddOptionCommand = new RelayCommand(() =>
this.Options.Add(new OptionInputViewModel(o => this.Options.Remove(o))));
// A new group begins with one empty option row already in place.
this.Options.Add(new OptionInputViewModel(o => this.Options.Remove(o)));
}

public ObservableCollection<OptionInputViewModel> Options { get; } = new();

public IRelayCommand RemoveCommand { get; }

public IRelayCommand AddOptionCommand { get; }
}
