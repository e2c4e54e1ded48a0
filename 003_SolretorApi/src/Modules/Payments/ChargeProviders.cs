using Microsoft.Extensions.Options;
using System.Text.Json;
using Solretor.Api.Hosting;

namespace Solretor.Api.Modules.Payments;

/// <summary>
/// Um provedor concreto está pronto quando existe e não informa nenhum impedimento para cobrar.
/// </summary>
public static class ChargeProviderExtensions
{
    /// <summary>
    /// Both conditions are needed: the no-terminal implementations return a null Provider and also
    /// list a blocker, so they are never ready.
    /// </summary>
    public static bool IsReady(this IChargeProvider provider) => provider.Provider is not null && provider.Blockers().Count == 0;

    /// <summary>Trecho do corpo para ler erro de fornecedor nos logs.</summary>
    internal static string Excerpt(JsonElement body)
    {
        // An undefined element has no raw text to read, so a placeholder string is logged in its
        // place.
        var raw = body.ValueKind == JsonValueKind.Undefined ? "(empty or not JSON)" : body.GetRawText();
        // Keeps log entries bounded: a 2500-character body is cut to its first 1000 characters.
        return raw.Length <= 1000 ? raw : raw[..1000];
    }
}

/// <summary>Maquininha que recusa sempre: nenhuma maquininha está configurada no servidor.</summary>
public sealed class NoCardTerminal : ICardTerminal
{
    public const string Reason = "Nenhuma maquininha integrada está configurada neste servidor (Solretor:Payments:Terminal).";

    public ChargeProvider? Provider => null;
    public string? DisplayName => null;
    public IReadOnlyList<string> Blockers() => [Reason];
    public Task<ProviderOutcome> StartAsync(ProviderCharge charge, CancellationToken ct)
        => Task.FromResult(new ProviderOutcome(ProviderState.Failed, null, null, null, null, null, Reason, null, null, null));
    public Task<ProviderOutcome> CheckAsync(ProviderCharge charge, CancellationToken ct)
        => Task.FromResult(new ProviderOutcome(ProviderState.Failed, null, null, null, null, null, Reason, null, null, null));
    /// <summary>
    /// Cancelling reports Cancelled even though nothing was ever started, so a cancel request here
    /// never fails.
    /// </summary>
    public Task<ProviderOutcome> CancelAsync(ProviderCharge charge, CancellationToken ct)
        => Task.FromResult(new ProviderOutcome(ProviderState.Cancelled, null, null, null, null, null, null, null, null, null));
}

/// <summary>
/// Simulador da maquininha: cobre o ciclo inteiro sem rede, para que o caixa exercite cada caminho.
/// Quem chama já decidiu o método: o terminal não decide nada disso. O simulador lista dois equipamentos fixos.
/// </summary>
public sealed class SimulatedCardTerminal : ICardTerminal
{
    private readonly IOptions<SolretorOptions> options;
    private readonly TimeProvider time;

    public SimulatedCardTerminal(IOptions<SolretorOptions> options, TimeProvider time)
    {
        this.options = options;
        this.time = time;
    }

    public ChargeProvider? Provider => ChargeProvider.Simulator;
    public string? DisplayName => "Simulador";
    public IReadOnlyList<TerminalDevice> Devices =>
    [
        new TerminalDevice("SIM-SALAO", "Salão (simulador)"),
        new TerminalDevice("SIM-BAR", "Bar (simulador)"),
    ];
    public IReadOnlyList<string> Blockers() => Array.Empty<string>();

    public Task<ProviderOutcome> StartAsync(ProviderCharge charge, CancellationToken ct)
        => Task.FromResult(new ProviderOutcome(ProviderState.Pending, "SIM-" + charge.Reference, null, null, null, null, null, null, null, null));

    public Task<ProviderOutcome> CheckAsync(ProviderCharge charge, CancellationToken ct)
    {
        // The charge stays Pending until the configured delay has passed since CreatedAt. With 5
        // seconds configured, a check at 3 seconds returns Pending.
        if (time.GetUtcNow() - charge.CreatedAt < TimeSpan.FromSeconds(options.Value.Payments.Simulator.ApproveAfterSeconds))
            return Task.FromResult(new ProviderOutcome(ProviderState.Pending, null, null, null, null, null, null, null, null, null));
        // Only the cents part counts. 4513 cents ends in 13 and is declined; 4514 is approved.
        if (charge.AmountCents % 100 == 13) // Final 13 mostra como uma cobrança recusada se comporta.
            return Task.FromResult(new ProviderOutcome(ProviderState.Declined, null, null, null, null, null, "Cartão recusado pelo emissor (simulador).", null, null, null));
        // A uint has at most 10 digits and D10 pads to at least 10, so the first-6 and last-9
        // slices are always in range. The two slices overlap.
        var nsu = ((uint)charge.Id.GetHashCode()).ToString("D10", System.Globalization.CultureInfo.InvariantCulture);
        return Task.FromResult(new ProviderOutcome(
            ProviderState.Approved, null, charge.Method, "VISA", nsu[..6], nsu[^9..], null, null, "01027058000191", null));
    }

    public Task<ProviderOutcome> CancelAsync(ProviderCharge charge, CancellationToken ct)
        => Task.FromResult(new ProviderOutcome(ProviderState.Cancelled, null, null, null, null, null, null, null, null, null));
}
