/*
 * Registers the billing HTTP routes in two groups: /bills, addressed by bill id, and
 * /service-sessions, addressed by the service session id. Every handler hands its route values,
 * any body and the request's cancellation token to an injected BillingService, and each route
 * requires a named permission through RequirePermission. Routes that take a body also chain
 * Validate<T>() for that body type before the permission check. Generating a bill is the only
 * route that builds its own result, a 201 Created.
 */
using Solretor.Api.Shared;
using Solretor.Contracts;
using Solretor.ServiceDefaults;

namespace Solretor.Api.Modules.Billing;

public static class BillingEndpoints
{
    public static void MapBilling(this RouteGroupBuilder api)
    {
        var bills = api.MapGroup("/bills").WithTags("Billing");
        // The query parameter is optional in the signature, but the handler requires it: without
        // serviceSessionId it throws RequestValidationException with a violation on that field
        // rather than returning any bills.
        bills.MapGet("/", async (Guid? serviceSessionId, BillingService service, CancellationToken ct) =>
            serviceSessionId is Guid id
                ? await service.GetBySessionAsync(id, ct)
                : throw new RequestValidationException([new FieldViolation("serviceSessionId", "Informe o atendimento.")]))
            .RequirePermission("bill.read");
        bills.MapGet("/{id:guid}", (Guid id, BillingService service, CancellationToken ct) => service.GetAsync(id, ct)).RequirePermission("bill.read");
        // Adjustments are guarded by bill.discount, while setting the service fee below requires
        // bill.generate.
        bills.MapPost("/{id:guid}/adjustments", (Guid id, AdjustmentRequest request, BillingService service, CancellationToken ct) => service.AddAdjustmentAsync(id, request, ct))
            .Validate<AdjustmentRequest>().RequirePermission("bill.discount");
        bills.MapPut("/{id:guid}/service-fee", (Guid id, ServiceFeeRequest request, BillingService service, CancellationToken ct) => service.SetServiceFeeAsync(id, request, ct))
            .Validate<ServiceFeeRequest>().RequirePermission("bill.generate");
        // Splitting a bill needs only bill.read, the same permission as reading it.
        bills.MapPost("/{id:guid}/split", (Guid id, SplitRequest request, BillingService service, CancellationToken ct) => service.SplitAsync(id, request, ct))
            .Validate<SplitRequest>().RequirePermission("bill.read");
        bills.MapPost("/{id:guid}/close", (Guid id, BillingService service, CancellationToken ct) => service.CloseAsync(id, ct)).RequirePermission("bill.close");

        // UC4.31 gera a conta a partir do atendimento:
        // POST /service-sessions/{id}/bill.
        // UC4.34 le o extrato da conta a partir do atendimento.
        var serviceSessions = api.MapGroup("/service-sessions").WithTags("Service");
        // FromBody makes the framework bind GenerateBillRequest from the request body.
        serviceSessions.MapPost("/{id:guid}/bill", async (Guid id, [Microsoft.AspNetCore.Mvc.FromBody] GenerateBillRequest request, BillingService service, CancellationToken ct) =>
        {
            var response = await service.GenerateAsync(id, request, ct);
            // The Location header is built from the session id, not the new bill's id, so for
            // session id X it is /api/v1/service-sessions/X/bill.
            return TypedResults.Created($"/api/v1/service-sessions/{id}/bill", response);
        }).RequirePermission("bill.generate");
        // The statement is a POST but needs only bill.read.
        serviceSessions.MapPost("/{id:guid}/statement", (Guid id, BillingService service, CancellationToken ct) => service.StatementAsync(id, ct)).RequirePermission("bill.read");
        serviceSessions.MapGet("/{id:guid}/bill", (Guid id, BillingService service, CancellationToken ct) => service.GetBySessionAsync(id, ct)).RequirePermission("bill.read");
        // Reopening a session is checked against service.reopen, not a bill permission.
        serviceSessions.MapPost("/{id:guid}/reopen", (Guid id, ReopenSessionRequest request, BillingService service, CancellationToken ct) => service.ReopenSessionAsync(id, request, ct))
            .Validate<ReopenSessionRequest>().RequirePermission("service.reopen");
    }
}
