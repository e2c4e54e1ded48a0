using System.Collections.Generic;
using System.Linq;

namespace Solretor.Licensing;

/// <summary>
/// Identificadores estáveis dos módulos entitláveis de uma licença.
/// </summary>
public static class LicenseModules
{
    /// <summary>
    /// These strings are matched ordinally and case-sensitively against the module list in a
    /// licence, so changing any value disables that module for licences already issued.
    /// </summary>
    public const string Service = "service";
    public const string Ordering = "ordering";
    public const string Production = "production";
    public const string Billing = "billing";
    /// <summary>
    /// Payments is a core module, separate from IntegratedCharges; enabling one never implies the
    /// other.
    /// </summary>
    public const string Payments = "payments";
    /// <summary>
    /// Core and Extras are separate lists, but IsEnabled consults neither; outside trial, every
    /// module, core included, must be listed in the licence.
    /// </summary>
    public const string Cash = "cash";

    /// <summary>Emissão de NFC-e.</summary>
    public const string FiscalNfce = "fiscal-nfce";
    /// <summary>Cobrança integrada da maquininha e Pix.</summary>
    public const string IntegratedCharges = "cobranca-integrada";

    /// <summary>Módulos do núcleo do produto.</summary>
    public static IReadOnlyList<string> Core { get; } =
        [Service, Ordering, Production, Billing, Payments, Cash];

    /// <summary>Módulos-extra que a licença pode entitlar além do núcleo.</summary>
    public static IReadOnlyList<string> Extras { get; } =
        [FiscalNfce, IntegratedCharges];

    /// <summary>Nome exibível de um módulo.</summary>
    public static string DisplayName(string module) => module switch
    {
        FiscalNfce => "Emissão fiscal (NFC-e)",
        IntegratedCharges => "Cobrança integrada (Pix e maquininha)",
        _ => module,
    };

    /// <summary>
    /// Se um módulo está liberado num estado de licença: no período de teste
    /// todos os módulos ficam liberados; fora dele só os módulos declarados
    /// na licença.
    /// </summary>
    public static bool IsEnabled(LicenseState state, LicensePayload? payload, string module) =>
        state == LicenseState.Trial || (payload != null && payload.Modules.Contains(module, System.StringComparer.Ordinal));
}
