/*
 * Keeps print jobs and printers for the caller's restaurant unit in database tables that work as
 * the queue. Jobs are added as Pending, and an agent moves each one through ClaimAsync (Pending to
 * Claimed) and AcknowledgeAsync (Claimed to Printed or Failed). RetryAsync and RetryFailedAsync
 * put failed jobs back to Pending. Every read and change is limited to the tenant's unit, either
 * by filtering on tenant.UnitId or by LoadAsync checking the loaded row's organization and unit.
 * Status-changing and printer-editing methods run their work inside unitOfWork.RunAsync, and most
 * of them write an audit record.
 */
using Microsoft.EntityFrameworkCore;
using Solretor.Api.Infrastructure;
using Solretor.Api.Modules.Cash;
using Solretor.Api.Shared;
using Solretor.Contracts;
using Solretor.ServiceDefaults;

namespace Solretor.Api.Modules.Printing;

/// <summary>
/// Application service for print jobs and printers. The relational database is
/// the queue: enqueueing is just an insert, and agents claim and confirm jobs
/// of their unit.
/// </summary>
public sealed class PrintQueue(
    MesaDbContext db,
    TenantContext tenant,
    UnitOfWork unitOfWork,
    AuditWriter audit,
    TimeProvider time)
{
    public static readonly TimeSpan ClaimTimeout = TimeSpan.FromMinutes(2);

    public async Task EnqueueAsync(Guid organizationId, Guid unitId, PrintDocumentType documentType,
        string? stationCode, string? referenceType, Guid referenceId, object payload,
        CancellationToken ct, Guid? cashRegisterId = null)
    {
        // With no station code the job has no printer. Otherwise it takes the id of an active
        // printer in the same unit with that station code, or null if there is none. The query has
        // no ordering, so if several printers match, which one is picked is not fixed.
        Guid? printerId = stationCode is null ? null
            : await db.Printers.Where(p =>
                    p.RestaurantUnitId == unitId && p.StationCode == stationCode && p.Active)
                .Select(p => (Guid?)p.Id).FirstOrDefaultAsync(ct);

        // Add only tracks the new job and nothing is saved here, so the insert is written by
        // whatever save the caller performs later.
        db.PrintJobs.Add(new PrintJob
        {
            Id = Guid.CreateVersion7(),
            OrganizationId = organizationId,
            RestaurantUnitId = unitId,
            PrinterId = printerId,
            StationCode = stationCode,
            CashRegisterId = cashRegisterId,
            DocumentType = documentType,
            ReferenceType = referenceType,
            ReferenceId = referenceId,
            Payload = MesaJson.Serialize(payload),
            CreatedAt = time.GetUtcNow(),
        });
        Telemetry.PrintJobsEnqueued.Add(1);
    }

    // -------------------------------------------------- queue (used by agents)

    public async Task<IReadOnlyList<PrintJobResponse>> ListAsync(
        string? status, int? limit, CancellationToken ct)
    {
        var unitId = tenant.UnitId;
        // If WireEnum.TryParse returns false, the list shows Pending jobs, which is what agents
        // poll for.
        var wanted = WireEnum.TryParse<PrintJobStatus>(status, out var parsed) ? parsed : PrintJobStatus.Pending;
        // Oldest jobs come first. The page size is clamped: a null limit gives 50, 0 gives 1, and
        // 500 gives 200.
        var jobs = await db.PrintJobs
            .AsNoTracking()
            .Where(j => j.RestaurantUnitId == unitId && j.Status == wanted)
            .OrderBy(j => j.CreatedAt)
            .Take(Math.Clamp(limit ?? 50, 1, 200))
            .ToListAsync(ct);
        return jobs.Select(ToResponse).ToList();
    }

    public Task ClaimAsync(Guid jobId, string? agent, CancellationToken ct) =>
        unitOfWork.RunAsync(async token =>
        {
            // LoadAsync throws for an unknown job or one outside the caller's organization or
            // unit, before any status is checked.
            var job = await LoadAsync(jobId, token);
            // Only a Pending job can be claimed, so a job that is already Claimed, Printed or
            // Failed gets a conflict instead of a second claim.
            if (job.Status != PrintJobStatus.Pending)
                throw new ConflictException("print_job_not_pending",
                    "O trabalho de impressão já foi reservado ou concluído.");
            job.Status = PrintJobStatus.Claimed;
            job.ClaimedAt = time.GetUtcNow();
            // The agent label is cut to its first 120 characters, so a 150-character name keeps
            // 120. A null label stays null.
            job.ClaimedBy = agent is { Length: > 120 } ? agent[..120] : agent;
            // Attempts goes up on every claim and is never reset by a retry, so it counts all the
            // tries a job has had.
            job.Attempts++;
            return true;
        }, ct);

    public Task AcknowledgeAsync(Guid jobId, PrintAckRequest request, CancellationToken ct) =>
        unitOfWork.RunAsync(async token =>
        {
            var job = await LoadAsync(jobId, token);
            // A job must be Claimed before it can be acknowledged, so a result for a Pending or
            // already finished job is rejected.
            if (job.Status != PrintJobStatus.Claimed)
                throw new ConflictException("print_job_not_claimed", "Só um trabalho reservado pode ser confirmado.");
            job.Status = request.Success ? PrintJobStatus.Printed : PrintJobStatus.Failed;
            job.CompletedAt = time.GetUtcNow();
            // Success clears any earlier error. A failure with no error text stores a fixed
            // placeholder so LastError is never empty on a Failed job.
            job.LastError = request.Success ? null : request.Error ?? "falha sem detalhe";
            if (!request.Success) Telemetry.PrintJobsFailed.Add(1);
            return true;
        }, ct);

    /// <summary>Sends a failed job back to the pending pool for another try.</summary>
    public Task<PrintJobResponse> RetryAsync(Guid jobId, CancellationToken ct) =>
        unitOfWork.RunAsync(async token =>
        {
            var job = await LoadAsync(jobId, token);
            if (job.Status != PrintJobStatus.Failed)
                throw new ConflictException("print_job_not_failed", "Só um trabalho com falha pode ser reenviado.");
            // The claim and completion fields are cleared so the job looks unclaimed again, while
            // Attempts and LastError are kept. The audit entry below records that previous error.
            job.Status = PrintJobStatus.Pending;
            job.ClaimedAt = null;
            job.ClaimedBy = null;
            job.CompletedAt = null;
            audit.Record("PRINT_RETRY", "PrintJob", job.Id, null, new { job.LastError }, null);
            return ToResponse(job);
        }, ct);

    private async Task<PrintJob> LoadAsync(Guid jobId, CancellationToken ct)
    {
        // The job is looked up by id alone, and the tenant checks come after it, so a job
        // belonging to another tenant fails those checks rather than being reported as missing.
        var job = await db.PrintJobs.FirstOrDefaultAsync(j => j.Id == jobId, ct)
            ?? throw NotFoundException.Of("Trabalho de impressão", jobId);
        tenant.RequireSameOrganization(job.OrganizationId);
        tenant.RequireSameUnit(job.RestaurantUnitId);
        return job;
    }

    /// <summary>
    /// Converts the enums to their wire strings and includes the raw serialized payload that agents
    /// print from.
    /// </summary>
    private static PrintJobResponse ToResponse(PrintJob job) => new(
        job.Id, job.DocumentType.ToWire(), job.StationCode, job.PrinterId,
        job.ReferenceType, job.ReferenceId, job.Payload, job.Status.ToWire(),
        job.Attempts, job.CreatedAt, job.CompletedAt, job.LastError);

    // ------------------------------------------------------ printer management

    public async Task<IReadOnlyList<PrinterResponse>> ListPrintersAsync(CancellationToken ct)
    {
        var unitId = tenant.UnitId;
        var printers = await db.Printers.AsNoTracking()
            .Where(p => p.RestaurantUnitId == unitId)
            .OrderBy(p => p.Name)
            .ToListAsync(ct);
        return printers.Select(ToResponse).ToList();
    }

    public Task<PrinterResponse> CreatePrinterAsync(PrinterRequest request, CancellationToken ct) =>
        unitOfWork.RunAsync(async token =>
        {
            var printer = new Printer
            {
                Id = Guid.CreateVersion7(),
                OrganizationId = tenant.OrganizationId,
                RestaurantUnitId = tenant.UnitId,
                CreatedAt = time.GetUtcNow(),
            };
            // The agent and cash register are checked before Apply and Add, so an invalid
            // reference throws before anything is tracked or audited.
            await RequireAgentOfUnitAsync(request.AgentId, token);
            await RequireRegisterOfUnitAsync(request.CashRegisterId, token);
            Apply(printer, request);
            db.Printers.Add(printer);
            audit.Record("CREATE", "Printer", printer.Id, null, null, Audited(printer));
            return ToResponse(printer);
        }, ct);

    public Task<PrinterResponse> UpdatePrinterAsync(Guid printerId, PrinterRequest request, CancellationToken ct) =>
        unitOfWork.RunAsync(async token =>
        {
            var printer = await db.Printers.FirstOrDefaultAsync(p => p.Id == printerId, token)
                ?? throw NotFoundException.Of("Impressora", printerId);
            tenant.RequireSameOrganization(printer.OrganizationId);
            tenant.RequireSameUnit(printer.RestaurantUnitId);

            // The snapshot is taken before Apply so the audit record holds both the before and
            // after values.
            var before = Audited(printer);
            await RequireAgentOfUnitAsync(request.AgentId, token);
            await RequireRegisterOfUnitAsync(request.CashRegisterId, token);
            Apply(printer, request);
            audit.Record("UPDATE", "Printer", printer.Id, null, before, Audited(printer));
            return ToResponse(printer);
        }, ct);

    private static void Apply(Printer printer, PrinterRequest request)
    {
        // A null Kind is allowed and keeps the current value. Any value other than the three
        // listed kinds is rejected before any field changes.
        if (request.Kind is not null and not ("THERMAL_80" or "THERMAL_58" or "A4"))
            throw new BusinessRuleException("printer_kind_invalid", "Tipo de impressora inválido.");

        // Code and Name are always replaced, with their whitespace trimmed.
        printer.Code = request.Code.Trim();
        printer.Name = request.Name.Trim();
        // A blank or whitespace-only station code is stored as null, which means EnqueueAsync can
        // never route a job to this printer by station.
        printer.StationCode = string.IsNullOrWhiteSpace(request.StationCode) ? null : request.StationCode.Trim();
        printer.Kind = request.Kind ?? printer.Kind;
        // Unlike StationCode, a blank Connection keeps the printer's existing value instead of
        // clearing it.
        printer.Connection = string.IsNullOrWhiteSpace(request.Connection) ? printer.Connection : request.Connection!;
        printer.Active = request.Active ?? printer.Active;
        // AgentId and CashRegisterId are always overwritten, so a request that leaves them out
        // clears the link.
        printer.AgentId = request.AgentId;
        printer.CashRegisterId = request.CashRegisterId;
    }

    /// <summary>
    /// The audit snapshot leaves out Connection and the identifiers, so changes to the connection
    /// do not show up in audit diffs.
    /// </summary>
    private static object Audited(Printer printer) => new
    {
        printer.Code, printer.Name, printer.StationCode, printer.Kind, printer.Active,
        printer.AgentId, printer.CashRegisterId,
    };

    // ------------------------------------------------------------- diagnostics

    /// <summary>Re-queues the current unit's failed jobs.</summary>
    public Task<int> RetryFailedAsync(CancellationToken ct) =>
        unitOfWork.RunAsync(async token =>
        {
            // Every failed job in the unit is reset in one unit of work and the count is returned.
            // If there are none, it returns 0 and writes no audit record.
            var unitId = tenant.UnitId;
            var failed = await db.PrintJobs
                .Where(j => j.RestaurantUnitId == unitId && j.Status == PrintJobStatus.Failed)
                .ToListAsync(token);
            foreach (var job in failed)
            {
                job.Status = PrintJobStatus.Pending;
                job.ClaimedAt = null;
                job.ClaimedBy = null;
                job.CompletedAt = null;
            }
            if (failed.Count > 0)
                audit.Record("PRINT_RETRY", "PrintJob", null, null, null, new { retried = failed.Count });
            return failed.Count;
        }, ct);

    public Task<PrintJobResponse> PrintTestPageAsync(Guid printerId, CancellationToken ct) =>
        unitOfWork.RunAsync(async token =>
        {
            // The printer is read without tracking because only the new job is changed.
            var printer = await db.Printers.AsNoTracking().FirstOrDefaultAsync(p => p.Id == printerId, token)
                ?? throw NotFoundException.Of("Impressora", printerId);
            tenant.RequireSameOrganization(printer.OrganizationId);
            tenant.RequireSameUnit(printer.RestaurantUnitId);

            // A test job always goes to this printer by id, and its payload carries only the
            // printer name.
            var job = new PrintJob
            {
                Id = Guid.CreateVersion7(),
                OrganizationId = printer.OrganizationId,
                RestaurantUnitId = printer.RestaurantUnitId,
                PrinterId = printer.Id,
                StationCode = printer.StationCode,
                DocumentType = PrintDocumentType.TestPage,
                ReferenceType = "Printer",
                ReferenceId = printer.Id,
                Payload = MesaJson.Serialize(new { printerName = printer.Name }),
                CreatedAt = time.GetUtcNow(),
            };
            db.PrintJobs.Add(job);
            return ToResponse(job);
        }, ct);

    private static PrinterResponse ToResponse(Printer printer) => new(
        printer.Id, printer.Code, printer.Name, printer.StationCode, printer.Kind,
        printer.Connection, printer.Active, printer.AgentId, printer.CashRegisterId);

    private async Task RequireAgentOfUnitAsync(Guid? agentId, CancellationToken ct)
    {
        // A null agent means no link and needs no check. Otherwise the agent must belong to the
        // current unit and must not be revoked.
        if (agentId is not { } id) return;
        var unitId = tenant.UnitId;
        var exists = await db.PrintAgents.AnyAsync(a =>
            a.Id == id && a.RestaurantUnitId == unitId && a.RevokedAt == null, ct);
        if (!exists)
            throw new BusinessRuleException("print_agent_invalid",
                "Agente de impressão inexistente ou revogado nesta unidade.");
    }

    private async Task RequireRegisterOfUnitAsync(Guid? registerId, CancellationToken ct)
    {
        // A null register needs no check. Otherwise the register must exist in the caller's unit,
        // not just in the same organization.
        if (registerId is not { } id) return;
        var unitId = tenant.UnitId;
        var exists = await db.CashRegisters.AnyAsync(r => r.Id == id && r.RestaurantUnitId == unitId, ct);
        if (!exists)
            throw new BusinessRuleException("cash_register_invalid", "Caixa inexistente nesta unidade.");
    }
}
