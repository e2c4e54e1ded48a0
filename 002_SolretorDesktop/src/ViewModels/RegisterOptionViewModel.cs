namespace Solretor.Desktop.ViewModels;

public sealed class RegisterOptionViewModel
{
    public RegisterOptionViewModel(Solretor.Contracts.CashRegisterResponse register)
    {
        Id = register.Id;
        Name = register.Name;
        // A register with an open session is taken by another shift until that one closes.
        IsInUse = register.OpenSessionId is not null;
        DisplayText = IsInUse ? $"{register.Name} (em uso)" : register.Name;
    }

    public Guid Id { get; }

    public string Name { get; }

    public bool IsInUse { get; }

    /// <summary>
    /// The register's name, marked "(em uso)" while another shift holds it.
    /// </summary>
    public string DisplayText { get; }
}
