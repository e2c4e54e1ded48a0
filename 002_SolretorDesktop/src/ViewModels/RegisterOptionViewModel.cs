namespace Solretor.Desktop.ViewModels;

public sealed class RegisterOptionViewModel
{
    public Guid Id { get; }

    public string Name { get; }

    public bool IsInUse { get; }

    /// <summary>
    /// Starts empty and nothing shown ever assigns it, so it stays empty unless set elsewhere.
    /// </summary>
    public string DisplayText { get; } = string.Empty;
}
