using CommunityToolkit.Mvvm.ComponentModel;

namespace Solretor.Desktop.ViewModels.Management;

/// <summary>
/// One configurable area of the establishment and whether the couvert is charged there.
/// </summary>
public sealed partial class CouvertAreaViewModel : ObservableObject
{
    public CouvertAreaViewModel(Guid id, string name)
    {
        Id = id;
        Name = name;
    }

    public Guid Id { get; }

    public string Name { get; }

    /// <summary>
    /// Toggled by the user per area; the generated property raises change notification so bound
    /// controls follow.
    /// </summary>
    [ObservableProperty]
    private bool isCharged;
}
