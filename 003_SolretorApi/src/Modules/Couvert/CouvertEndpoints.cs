/*
 * Maps the couvert HTTP routes onto the API route group: reading and saving settings and
 * attractions, a summary, payouts and a per-bill charge. Each handler passes its bound values
 * straight to CouvertService and is guarded by a permission string. Routes that write chain
 * Validate on their request type before the permission.
 */
using Solretor.Api.Modules.Billing;
using Solretor.Api.Shared;
using Solretor.Contracts;
using Solretor.ServiceDefaults;
using Microsoft.AspNetCore.Mvc;

namespace Solretor.Api.Modules.Couvert;

public static class CouvertEndpoints
{
    public static void MapCouvert(this RouteGroupBuilder api)
    {
        // Routes below are relative to /couvert under whatever prefix api carries, and all share
        // the Couvert tag.
        var group = api.MapGroup("/couvert").WithTags("Couvert");
        group.MapGet("/settings", (CouvertService service, CancellationToken ct) => service.SettingsAsync(ct))
            .RequirePermission("service.read");
        group.MapPut("/settings", (CouvertSettingsRequest request, CouvertService service, CancellationToken ct)
            => service.SaveSettingsAsync(request, ct)).Validate<CouvertSettingsRequest>().RequirePermission("couvert.manage");
        // from and to are optional query values, and either one is passed on as null when absent.
        group.MapGet("/attractions", (DateOnly? from, DateOnly? to, CouvertService service, CancellationToken ct) =>
                service.AttractionsAsync(from, to, ct))
            .RequirePermission("service.read");
        group.MapPut("/attractions", (CouvertAttractionRequest request, CouvertService service, CancellationToken ct) =>
                service.SaveAttractionAsync(request, ct))
            .Validate<CouvertAttractionRequest>()
            .RequirePermission("couvert.manage");
        // Leaving out cashSessionId passes null to SummaryAsync; this route needs cash.read rather
        // than service.read.
        group.MapGet("/", (Guid? cashSessionId, CouvertService service, CancellationToken ct)
            => service.SummaryAsync(cashSessionId, ct)).RequirePermission("cash.read");
        // The Idempotency-Key header is optional and is forwarded untouched, so any handling of
        // repeated keys rests in PayoutAsync.
        group.MapPost("/payouts", ([FromHeader(Name = "Idempotency-Key")] string? idempotencyKey, CouvertPayoutRequest request,
                CouvertService service, CancellationToken ct) => service.PayoutAsync(idempotencyKey, request, ct))
            .Validate<CouvertPayoutRequest>()
            .RequirePermission("cash.movement");
        // This route hangs off a separate /bills group, so its path is /bills/{id}/couvert. The
        // guid constraint stops non-GUID ids from matching, and BillingService is injected and
        // handed to SetChargeAsync.
        api.MapGroup("/bills").WithTags("Couvert")
            .MapPost("/{id:guid}/couvert", (Guid id, CouvertChargeRequest request, CouvertService service,
                BillingService billing, CancellationToken ct) => service.SetChargeAsync(id, request, billing, ct))
            .Validate<CouvertChargeRequest>()
            .RequirePermission("bill.generate");
    }
}
