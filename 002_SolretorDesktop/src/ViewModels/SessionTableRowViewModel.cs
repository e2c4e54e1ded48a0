using CommunityToolkit.Mvvm.Input;
using Solretor.Contracts;

namespace Solretor.Desktop.ViewModels;

/// <summary>
/// Uma mesa do atendimento lateral: cada linha tem o seu próprio
/// <see cref="DetachCommand"/> (separar UMA mesa), sem rearranjo do conjunto inteiro.
/// </summary>
public sealed class SessionTableRowViewModel
{
    public SessionTableRowViewModel(
        SessionTableResponse table,
        Func<SessionTableRowViewModel, Task>? detach)
    {
        TableId = table.TableId;
        // Falls back to the label, then "?", so Code is never null even when both fields are
        // missing.
        Code = table.Code ?? table.Label ?? "?";
        var label = table.Label;
        // The label is appended only when it doesn't already contain the code (case-insensitive),
        // so "Mesa 5" isn't shown as "Mesa 5 (Mesa 5)".
        DisplayText = label is not null && !label.Contains(Code, StringComparison.OrdinalIgnoreCase)
            ? $"Mesa {Code} ({label})"
            : $"Mesa {Code}";
        // With no detach callback the row gets no command and CanDetach stays false.
        if (detach is not null)
        {
            DetachCommand = new AsyncRelayCommand(() => detach(this));
        }
    }

    public Guid TableId { get; }
    public string Code { get; }
    public string DisplayText { get; }
    public IAsyncRelayCommand? DetachCommand { get; }
    public bool CanDetach => DetachCommand is not null;
    public string DetachAccessibleName => $"Separar {DisplayText} deste atendimento";
}
