/*
 * Provides two Pix bank implementations: NoPixBank answers every start and check with Failed and
 * its fixed reason, while SimulatedPixBank issues a Pix code on start and reports approval once
 * the charge is old enough. Neither touches the network; each result is an already-completed task,
 * and cancelling always yields Cancelled.
 */
using System.Text.Json;
using Microsoft.Extensions.Options;
using Solretor.Api.Hosting;

namespace Solretor.Api.Modules.Payments;

/// <summary>Banco que recusa sempre: cobrança pelo Pix fica bloqueada até o provedor ser ligado no servidor.</summary>
public sealed class NoPixBank : IPixBank
{
    public const string Reason = "Nenhum banco está integrado neste servidor (Solretor:Payments:Bank): o caixa confirma o Pix no app do banco.";

    public ChargeProvider? Provider => null;
    public string? DisplayName => null;
    /// <summary>
    /// A non-empty list makes IsReady false, as does the null Provider, so this bank never counts
    /// as ready.
    /// </summary>
    public IReadOnlyList<string> Blockers() => [Reason];
    public Task<ProviderOutcome> StartAsync(ProviderCharge charge, CancellationToken ct)
        => Task.FromResult(new ProviderOutcome(ProviderState.Failed, null, null, null, null, null, Reason, null, null, null));
    public Task<ProviderOutcome> CheckAsync(ProviderCharge charge, CancellationToken ct)
        => Task.FromResult(new ProviderOutcome(ProviderState.Failed, null, null, null, null, null, Reason, null, null, null));
    public Task<ProviderOutcome> CancelAsync(ProviderCharge charge, CancellationToken ct)
        => Task.FromResult(new ProviderOutcome(ProviderState.Cancelled, null, null, null, null, null, null, null, null, null));
}

/// <summary>
/// Banco simulado: gera um Pix Copia e Cola e "aprova" ApproveAfterSeconds depois da emissão.
/// </summary>
public sealed class SimulatedPixBank : IPixBank
{
    private readonly IOptions<SolretorOptions> settings;
    private readonly TimeProvider time;

    public SimulatedPixBank(IOptions<SolretorOptions> options, TimeProvider time)
    {
        settings = options;
        this.time = time;
    }

    public ChargeProvider? Provider => ChargeProvider.PixSimulator;
    public string? DisplayName => "Banco simulado";
    /// <summary>
    /// No blockers plus a non-null Provider make IsReady true.
    /// </summary>
    public IReadOnlyList<string> Blockers() => [];

    public Task<ProviderOutcome> StartAsync(ProviderCharge charge, CancellationToken ct)
    {
        var key = charge.PixKey ?? "00000000-0000-4000-8000-000000000000";
        // Reference must hold at least 25 characters or the range slice throws; a charge without
        // PixKey still gets a code, built with the fixed key literal above.
        var code = PixCode.Build(key, "BANCO SIMULADO", "SAO PAULO", charge.AmountCents, charge.Reference[..25]);
        return Task.FromResult(new ProviderOutcome(ProviderState.Pending, charge.Reference, null, null, null, null, null, code, null, null));
    }

    public Task<ProviderOutcome> CheckAsync(ProviderCharge charge, CancellationToken ct)
    {
        var age = time.GetUtcNow() - charge.CreatedAt;
        // Approval depends only on elapsed time: with ApproveAfterSeconds 5, a check 3 seconds
        // after CreatedAt returns Pending, and one at 5 seconds or later returns Approved.
        if (age < TimeSpan.FromSeconds(settings.Value.Payments.Simulator.ApproveAfterSeconds))
            return Task.FromResult(new ProviderOutcome(ProviderState.Pending, null, null, null, null, null, null, null, null, null));
        // The returned identifier is fixed text followed by the first 23 characters of Reference.
        return Task.FromResult(new ProviderOutcome(
            ProviderState.Approved, null, PaymentMethod.Pix, null, null,
            "E00000000" + charge.Reference[..23], "Pix recebido pelo banco (simulado).", null,
            "00000000000191", null));
    }

    public Task<ProviderOutcome> CancelAsync(ProviderCharge charge, CancellationToken ct)
        => Task.FromResult(new ProviderOutcome(ProviderState.Cancelled, null, null, null, null, null, null, null, null, null));
}
