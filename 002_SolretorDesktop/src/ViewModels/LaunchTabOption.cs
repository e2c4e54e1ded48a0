using Solretor.Contracts;

namespace Solretor.Desktop.ViewModels;

/// <summary>
/// Comanda já aberta que pode ser escolhida na lista. Aponta para a comanda
/// EXISTENTE, jamais duplica.
/// </summary>
public sealed class LaunchTabOption
{
    public LaunchTabOption(TabResponse tab)
    {
        Tab = tab;
        // The card prefix is skipped when the label already equals "Comanda {card}"; the customer
        // name is added only when it differs from the label, e.g. "Comanda 7 · Balcão · Ana".
        Text = (tab.CardNumber is int card
                   ? tab.Label == $"Comanda {card}" ? tab.Label : $"Comanda {card} · {tab.Label}"
                   : tab.Label)
               + (tab.CustomerName is not null && tab.CustomerName != tab.Label
                      ? " · " + tab.CustomerName
                      : string.Empty);
    }

    public TabResponse Tab { get; }
    public string Text { get; }
    public override string ToString() => Text;
}
