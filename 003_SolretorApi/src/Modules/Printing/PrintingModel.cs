using Solretor.Api.Shared;

namespace Solretor.Api.Modules.Printing;

/// <summary>Impressora lógica que o atendimento enxerga — não o hardware (ADR-005).</summary>
public sealed class Printer : IVersioned
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid RestaurantUnitId { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>Cozinha, Bar, Caixa, Padrão… (camada visual).</summary>
    public string? StationCode { get; set; }
    /// <summary>Kind do PrintTarget — formato do documento (Contracts.PrintingContracts).</summary>
    public string Kind { get; set; } = "THERMAL_80";
    /// <summary>JSON do tipo de conexão (específico por tipo — ADR-005).</summary>
    public string Connection { get; set; } = "{}";
    /// <summary>Agente que enxerga esta impressora; nulo = nuvem envia (rede/Airprint).</summary>
    public Guid? AgentId { get; set; }
    /// <summary>Amarração opcional à gaveta — auto-seleciona em Pagamento com Dinheiro.</summary>
    public Guid? CashRegisterId { get; set; }
    public bool Active { get; set; } = true;
    public DateTimeOffset CreatedAt { get; set; }
    /// <summary>
    /// Concurrency token; a save against a stale row raises a concurrency exception.
    /// </summary>
    public long Version { get; set; }
}

/// <summary>Trabalho de impressão — fila durável, get-or-create por referência (ADR-005/ADR-003).</summary>
public sealed class PrintJob : IVersioned
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid RestaurantUnitId { get; set; }
    /// <summary>
    /// Null until the job is claimed; the claim writes the routed printer here, so an unaddressed
    /// job gets pinned to whichever printer served it.
    /// </summary>
    public Guid? PrinterId { get; set; }
    /// <summary>Estação alvo quando a impressora ainda não foi escolhida (ex.: Caixa).</summary>
    public string? StationCode { get; set; }
    /// <summary>Contexto para roteamento: documento de gaveta prefere a impressora amarrada a ela.</summary>
    public Guid? CashRegisterId { get; set; }
    public PrintDocumentType DocumentType { get; set; }
    /// <summary>Sempre imutável — tipo da referência impressa.</summary>
    public string ReferenceType { get; set; } = "";
    /// <summary>Id do pedido / sessão conforme ReferenceType.</summary>
    public Guid ReferenceId { get; set; }
    /// <summary>JSON autocontido imutável (ADR-005/ADR-007) — imprime versão antiga, não a atual.</summary>
    public string Payload { get; set; } = "{}";
    /// <summary>
    /// Moves Pending to Claimed on reservation, then to Done or Failed on acknowledgement; only
    /// Pending jobs are offered to a claimant.
    /// </summary>
    public PrintJobStatus Status { get; set; }
    /// <summary>
    /// Incremented on every successful claim, so it counts reservations rather than completed
    /// prints.
    /// </summary>
    public int Attempts { get; set; }
    public DateTimeOffset? ClaimedAt { get; set; }
    /// <summary>Quem reservou — "servidor" (listener Airprint) ou "agent:{id}" (agente local).</summary>
    public string? ClaimedBy { get; set; }
    /// <summary>
    /// Set when the job is acknowledged, whether it succeeded or failed.
    /// </summary>
    public DateTimeOffset? CompletedAt { get; set; }
    /// <summary>
    /// Cleared on success; on failure it holds the reported error cut to 2000 characters.
    /// </summary>
    public string? LastError { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    /// <summary>
    /// Concurrency token checked on save; two claimants racing for the same job cannot both
    /// succeed.
    /// </summary>
    public long Version { get; set; }
}

/// <summary>Agente local de impressão (ADR-005) — credencial independente da sessão do operador.</summary>
public sealed class PrintAgent : IVersioned
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid RestaurantUnitId { get; set; }
    public string Name { get; set; } = "";
    /// <summary>SHA-256 do token — o valor claro existe só no pareamento (como device/session).</summary>
    public string TokenHash { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? LastSeenAt { get; set; }
    /// <summary>
    /// Once set, the token no longer authenticates; it is never cleared, so a revocation is
    /// permanent.
    /// </summary>
    public DateTimeOffset? RevokedAt { get; set; }
    public long Version { get; set; }
}

/// <summary>Código de pareamento do agente — gerado pelo admin, uso único, com prazo curto.</summary>
public sealed class PrintAgentPairing : IVersioned
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid RestaurantUnitId { get; set; }
    /// <summary>
    /// Only the hash of the normalized code is kept, so lookups have to hash the same normalized
    /// form.
    /// </summary>
    public string CodeHash { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
    /// <summary>
    /// Set on first successful pairing; a code with this value is rejected afterwards.
    /// </summary>
    public DateTimeOffset? UsedAt { get; set; }
    public Guid? AgentId { get; set; }
    public long Version { get; set; }
}
