using Solretor.Api.Modules.Cash;

namespace Solretor.Api.Modules.Payments;

/// <summary>Provedor que gerou a cobrança.</summary>
public enum ChargeProvider { PixQr, Simulator, Cielo, PixSimulator, BancoDoBrasil, Stone }

/// <summary>Estado técnico obtido na consulta ao provedor.</summary>
public enum ProviderState { Pending, Approved, Declined, Cancelled, Failed, Unreachable }

/// <summary>Fronteira do provedor de cobrança.</summary>
public interface IChargeProvider
{
    /// <summary>The driver that produces the charges.</summary>
    ChargeProvider? Provider { get; }

    /// <summary>
    /// Name shown to users, separate from the Provider value.
    /// </summary>
    string DisplayName { get; }

    /// <summary>Blockers for receiving a payment; empty means operational.</summary>
    IReadOnlyList<string> Blockers();

    /// <summary>Cria a cobrança no provider.</summary>
    Task<ProviderOutcome> StartAsync(ProviderCharge charge, CancellationToken ct);

    /// <summary>Consulta o status da cobrança.</summary>
    Task<ProviderOutcome> CheckAsync(ProviderCharge charge, CancellationToken ct);

    /// <summary>Cancela a cobrança no provider.</summary>
    Task<ProviderOutcome> CancelAsync(ProviderCharge charge, CancellationToken ct);
}
