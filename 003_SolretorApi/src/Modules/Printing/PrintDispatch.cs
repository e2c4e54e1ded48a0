using System.Data.Common;
using Dapper;
using Solretor.Api.Infrastructure;
using Solretor.Api.Shared;
using Solretor.Printing;
using Solretor.ServiceDefaults;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace Solretor.Api.Modules.Printing;

/// <summary>Fila de impressão: reserva atômica e confirmação dos dois caminhos — poll do agente e listener
/// Airprint (ADR-005). A reserva usa o mesmo padrão do Jobs.ClaimNextAsync: SKIP LOCKED num connection à
/// parte, depois o estado fica visível ao EF (protegido por xmin). BypassUnitFilter é obrigatório — este
/// serviço corre sem tenant (nuvem) ou com tenant na agent API.</summary>
public sealed class PrintDispatch(MesaDbContext db, NpgsqlDataSource dataSource, TimeProvider time)
{
    public const string ServerClaimant = "servidor";

    public static string AgentClaimant(Guid agentId) => "agent:" + agentId;

    /// <summary>Reserva o próximo documento compatível com quem pergunta; null = nada para imprimir agora.</summary>
    public async Task<DispatchJob?> ClaimNextAsync(PrintAgent? agent, CancellationToken ct)
    {
        await using var connection = await dataSource.OpenConnectionAsync(ct);
        // Reads candidates on a separate connection with no lock; exclusive ownership comes from
        // the xmin-checked save below, not from this query.
        var candidates = (await connection.QueryAsync<Candidate>(new CommandDefinition(
            """
            select id as Id, restaurant_unit_id as UnitId, printer_id as PrinterId, station_code as StationCode,
                   cash_register_id as CashRegisterId, document_type as DocumentType
            from print_job
            where status = 'PENDING' and (@unit::uuid is null or restaurant_unit_id = @unit)
            order by created_at
            limit 50
            """, new { unit = agent?.RestaurantUnitId }, flags: CommandFlags.Buffered, cancellationToken: ct))).ToList();
        if (candidates.Count is 0) return null;

        var units = candidates.Select(c => c.UnitId).Distinct().ToList();
        var printers = await db.Printers.AsNoTracking()
            .Where(p => units.Contains(p.RestaurantUnitId) && p.Active).ToListAsync(ct);

        foreach (var candidate in candidates)
        {
            var printer = Route(candidate, printers);
            // The server path only takes printers with no agent, and an agent only takes its own
            // printers; a job with no route is left pending.
            if (printer is null || printer.AgentId != agent?.Id) continue;

            var job = await db.PrintJobs.FirstAsync(j => j.Id == candidate.Id, ct);
            // Another claimant may have taken the job between the candidate read and this load.
            if (job.Status != PrintJobStatus.Pending) // perdeu a corrida para o outro caminho
            {
                db.ChangeTracker.Clear();
                continue;
            }
            job.Status = PrintJobStatus.Claimed;
            job.PrinterId = printer.Id;
            job.ClaimedAt = time.GetUtcNow();
            job.ClaimedBy = agent is null ? ServerClaimant : AgentClaimant(agent.Id);
            // Counts this reservation before the save, so a lost race does not persist the
            // increment.
            job.Attempts++;
            try
            {
                await db.SaveChangesAsync(ct);
            }
            catch (DbUpdateConcurrencyException)
            {
                // A concurrency failure means someone else claimed it first; the tracker is
                // cleared so the next candidate starts fresh.
                db.ChangeTracker.Clear();
                continue;
            }
            db.ChangeTracker.Clear();
            return new DispatchJob(job.Id, WireEnum.ToWire(job.DocumentType),
                job.Payload, printer.Name, printer.Kind, printer.Connection);
        }
        return null;
    }

    /// <summary>Confirma done ou failed — só quem reservou confirma; stale-claims voltam e cedem a vez por
    /// attempts/status (ADR-005). <paramref name="unitId"/> limita a posse à unidade do confirmante (agente);
    /// o listener Airprint passa null e confia nos próprios ids que reservou.</summary>
    public async Task AcknowledgeAsync(Guid jobId, string claimant, bool success, string? error,
        Guid? unitId, CancellationToken ct)
    {
        var job = await db.PrintJobs.FirstOrDefaultAsync(j => j.Id == jobId, ct)
            ?? throw NotFoundException.Of("Trabalho de impressão", jobId);
        // A job from another unit returns not-found instead of a conflict, so agents cannot probe
        // other units' ids.
        if (unitId is { } posessao && job.RestaurantUnitId != posessao)
            throw NotFoundException.Of("Trabalho de impressão", jobId); // de outra unidade: não vaza existência
        // Only the exact claimant of a currently Claimed job may confirm, so a second
        // acknowledgement is rejected.
        if (job.Status != PrintJobStatus.Claimed || job.ClaimedBy != claimant)
            throw new ConflictException("print_job_not_claimed", "Este trabalho não está reservado para quem confirma.");
        job.Status = success ? PrintJobStatus.Printed : PrintJobStatus.Failed;
        job.CompletedAt = time.GetUtcNow();
        job.LastError = success ? null : Truncate(error ?? "falha sem detalhe", 2000);
        if (!success) Telemetry.PrintJobsFailed.Add(1);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Roteamento do JSON — puro, testável: endereçada → estação → gaveta → Padrão → primeira sem estação.</summary>
    internal static Printer? Route(Candidate job, IReadOnlyList<Printer> printers)
    {
        // An addressed job routes only to that printer; if it is missing or inactive, the result
        // is null with no fallback.
        if (job.PrinterId is { } addressed)
            return printers.FirstOrDefault(p => p.Id == addressed);
        // Ordering by Code ordinally makes the choice deterministic when several printers match.
        var unit = printers.Where(p => p.RestaurantUnitId == job.UnitId).OrderBy(p => p.Code, StringComparer.Ordinal).ToList();
        return unit.FirstOrDefault(p => job.StationCode is not null && p.StationCode == job.StationCode)
            ?? (job.CashRegisterId is { } register ? unit.FirstOrDefault(p => p.CashRegisterId == register) : null)
            ?? unit.FirstOrDefault(p => p.StationCode is null && p.CashRegisterId is null)
            ?? unit.FirstOrDefault(p => p.StationCode is null);
    }

    private static string Truncate(string text, int length) =>
        text.Length <= length ? text : text[..length];

    internal sealed class Candidate
    {
        public Guid Id { get; set; }
        public Guid UnitId { get; set; }
        public Guid? PrinterId { get; set; }
        public string? StationCode { get; set; }
        public Guid? CashRegisterId { get; set; }
        public string DocumentType { get; set; } = "";
    }
}
