using System.Text.Json;
using Microsoft.Extensions.Options;
using Solretor.Api.Hosting;

namespace Solretor.Api.Modules.Payments;

/// <summary>
/// Integração com a máquina de cartão do caixa. Este contrato isola a maquininha: o restante do sistema
/// não sabe qual adquirente está por trás. Sem maquininha configurada, <see cref="NoCardTerminal"/> recusa a cobrança com aviso.
/// </summary>
public interface ICardTerminal : IChargeProvider
{
    /// <summary>
    /// Maquininhas pareadas com a loja. Uma entrada por equipamento; o operador escolhe para onde cada cobrança de cartão vai.
    /// Por padrão, nenhuma.
    /// </summary>
    public IReadOnlyList<TerminalDevice> Devices => Array.Empty<TerminalDevice>();
}
