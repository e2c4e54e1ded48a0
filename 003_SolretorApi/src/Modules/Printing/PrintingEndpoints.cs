/*
 * Maps the printing HTTP routes in two sets. Operator routes under /print-jobs, /printers and
 * /print-agents delegate to PrintQueue or PrintAgents and each demands a permission. Agent routes
 * under /print-agent carry no permission check; apart from pairing, each handler first resolves
 * the calling agent from the request through PrintAgents and then works the queue through
 * PrintDispatch. Services and the cancellation token are injected per request.
 */
using Solretor.Api.Shared;
using Solretor.Contracts;
using Solretor.Printing;
using Solretor.ServiceDefaults;
using Microsoft.AspNetCore.Http.HttpResults;

namespace Solretor.Api.Modules.Printing;

public static class PrintingEndpoints
{
    /// <summary>Endpoints de administração de impressão (operadores).</summary>
    public static void MapPrinting(this RouteGroupBuilder api)
    {
        var jobs = api.MapGroup("/print-jobs").WithTags("Printing");
        // The nullable status and limit bind from the query string and reach ListAsync as null
        // when absent.
        jobs.MapGet("/", (string? status, int? limit, PrintQueue queue, CancellationToken ct) => queue.ListAsync(status, limit, ct)).RequirePermission("production.read");
        // The agent name is an optional query value; a non-GUID id does not match the route, so it
        // never reaches the handler.
        jobs.MapPost("/{id:guid}/claim", async (Guid id, string? agent, PrintQueue queue, CancellationToken ct) =>
        {
            await queue.ClaimAsync(id, agent, ct);
            return TypedResults.NoContent();
        }).RequirePermission("production.update");
        // Acknowledging needs only production.update, like claiming, while retries below need
        // print.manage.
        jobs.MapPost("/{id:guid}/ack", async (Guid id, PrintAckRequest request, PrintQueue queue, CancellationToken ct) =>
        {
            await queue.AcknowledgeAsync(id, request, ct);
            return TypedResults.NoContent();
        }).Validate<PrintAckRequest>().RequirePermission("production.update");
        jobs.MapPost("/{id:guid}/retry", (Guid id, PrintQueue queue, CancellationToken ct) => queue.RetryAsync(id, ct)).RequirePermission("print.manage");
        // Wraps the number returned by RetryFailedAsync in a response object instead of answering
        // with 204.
        jobs.MapPost("/retry-failed", async (PrintQueue queue, CancellationToken ct) =>
        {
            var count = await queue.RetryFailedAsync(ct);
            return new PrintRetryResponse(count);
        }).RequirePermission("print.manage");

        var printers = api.MapGroup("/printers").WithTags("Printing");
        printers.MapGet("/", (PrintQueue queue, CancellationToken ct) => queue.ListPrintersAsync(ct)).RequirePermission("print.manage");
        printers.MapPost("/", async (PrinterRequest request, PrintQueue queue, CancellationToken ct) =>
        {
            var created = await queue.CreatePrinterAsync(request, ct);
            // Answers 201 with the created printer as the body and the collection path as the
            // location.
            return TypedResults.Created("/api/v1/printers", created);
        }).Validate<PrinterRequest>().Produces<PrinterResponse>(201).RequirePermission("print.manage");
        // The printer id comes from the route and the new values from the validated body.
        printers.MapPut("/{id:guid}", (Guid id, PrinterRequest request, PrintQueue queue, CancellationToken ct) => queue.UpdatePrinterAsync(id, request, ct))
            .Validate<PrinterRequest>().RequirePermission("print.manage");
        printers.MapPost("/{id:guid}/test", (Guid id, PrintQueue queue, CancellationToken ct) => queue.PrintTestPageAsync(id, ct)).RequirePermission("print.manage");

        var agents = api.MapGroup("/print-agents").WithTags("Printing");
        agents.MapGet("/", (PrintAgents service, CancellationToken ct) => service.ListAsync(ct)).RequirePermission("print.manage");
        // Generating a pairing code is an operator action guarded by print.manage.
        agents.MapPost("/pairing-code", (PrintAgents service, CancellationToken ct) => service.CreatePairingCodeAsync(ct)).RequirePermission("print.manage");
        agents.MapPost("/{id:guid}/revoke", async (Guid id, PrintAgents service, CancellationToken ct) =>
        {
            await service.RevokeAsync(id, ct);
            return TypedResults.NoContent();
        }).RequirePermission("print.manage");
    }

    /// <summary>Endpoints do agente de impressão, autenticados pelo agente pareado.</summary>
    public static void MapPrintAgentApi(this RouteGroupBuilder publicApi)
    {
        // This group hangs off the public API, so agent identity is checked inside each handler
        // rather than by permissions.
        var agent = publicApi.MapGroup("/print-agent").WithTags("Printing");

        // Pairing is the one agent route with no agent authentication, so it is throttled with the
        // "login" rate-limit policy.
        agent.MapPost("/pair", (PrintAgentPairRequest request, PrintAgents service, CancellationToken ct) => service.PairAsync(request, ct))
            .Validate<PrintAgentPairRequest>()
            .RequireRateLimiting("login");

        agent.MapPost("/next", async (HttpContext http, PrintAgents service, PrintDispatch dispatch, CancellationToken ct) =>
        {
            // Authentication comes before ClaimNextAsync, so an unknown or revoked agent is
            // rejected before any job is claimed.
            var printAgent = await RequireAgentAsync(http, service, ct);
            var job = await dispatch.ClaimNextAsync(printAgent, ct);
            // An empty queue yields 204 with no body; otherwise 200 carries the job with its
            // printer details.
            return job is null
                ? Results.NoContent()
                : Results.Ok(new PrintAgentJobResponse(job.Id, job.DocumentType, job.Payload, job.PrinterName, job.PrinterKind, job.Connection));
        }).Produces<PrintAgentJobResponse>();

        agent.MapPost("/jobs/{id:guid}/ack", async (Guid id, PrintAckRequest request, HttpContext http, PrintAgents service, PrintDispatch dispatch, CancellationToken ct) =>
        {
            var printAgent = await RequireAgentAsync(http, service, ct);
            // Passes a claimant built from the agent id plus the agent's restaurant unit, where
            // the server worker passes "servidor" and null.
            await dispatch.AcknowledgeAsync(id, PrintDispatch.AgentClaimant(printAgent.Id), request.Success, request.Error, printAgent.RestaurantUnitId, ct);
            return TypedResults.NoContent();
        }).Validate<PrintAckRequest>();
    }

    /// <summary>
    /// Turns a null from AuthenticateAsync into UnauthorizedException with code
    /// print_agent_unauthenticated, so callers always receive a non-null agent.
    /// </summary>
    private static async Task<PrintAgent> RequireAgentAsync(HttpContext http, PrintAgents service, CancellationToken ct)
    {
        var agent = await service.AuthenticateAsync(http.Request, ct);
        return agent ?? throw new UnauthorizedException("Agente de impressão não reconhecido ou revogado. Pareie de novo com um código da tela de impressoras.", "print_agent_unauthenticated");
    }
}
