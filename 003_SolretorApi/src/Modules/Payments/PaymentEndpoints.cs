/*
 * Maps the billing and payment HTTP routes onto a route group passed in by the caller, so every
 * path here is relative to that group's prefix. Each handler is a thin lambda that binds route
 * values, an optional Idempotency-Key header, a request body and a service from dependency
 * injection, then returns the service call's result directly. Request bodies pass through Validate
 * filters, and every route carries a RequirePermission requirement. Settings, categories and
 * service fees sit in subgroups that each share one tag.
 */
using Solretor.Api.Shared;
using Solretor.Contracts;
using Solretor.ServiceDefaults;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;

namespace Solretor.Api.Modules.Payments;

public static class PaymentEndpoints
{
	/// <summary>
	/// Extends RouteGroupBuilder, so these routes inherit whatever prefix and conventions the
	/// passed group already carries.
	/// </summary>
	public static void MapPayments(this RouteGroupBuilder api)
	{
		// The guid constraint means a non-GUID id segment does not match this route at all. The
		// idempotency header is nullable, so a request without it reaches RegisterAsync with null.
		api.MapPost("/bills/{id:guid}/payments", (Guid id, [FromHeader(Name = "Idempotency-Key")] string? idempotencyKey, RegisterPaymentRequest request, PaymentService service, CancellationToken ct) => service.RegisterAsync(id, idempotencyKey, request, ct))
			.Validate<RegisterPaymentRequest>()
			.WithTags("Billing")
			.RequirePermission("payment.create");

		api.MapPost("/payments/{paymentId:guid}/refunds", (Guid paymentId, [FromHeader(Name = "Idempotency-Key")] string? idempotencyKey, RefundRequest request, PaymentService service, CancellationToken ct) => service.RefundAsync(paymentId, idempotencyKey, request, ct))
			.Validate<RefundRequest>()
			.WithTags("Billing")
			.RequirePermission("payment.refund");

		api.MapPost("/bills/{id:guid}/charges", (Guid id, [FromHeader(Name = "Idempotency-Key")] string? idempotencyKey, StartChargeRequest request, PaymentChargeService service, CancellationToken ct) => service.StartAsync(id, idempotencyKey, request, ct))
			.Validate<StartChargeRequest>()
			.WithTags("Billing")
			.RequirePermission("payment.create");

		api.MapPost("/payment-charges/{chargeId:guid}/confirm", (Guid chargeId, [FromHeader(Name = "Idempotency-Key")] string? idempotencyKey, PaymentChargeService service, CancellationToken ct) => service.ConfirmAsync(chargeId, idempotencyKey, ct))
			.WithTags("Billing")
			.RequirePermission("payment.create");

		// Unlike confirm, cancel binds no Idempotency-Key header and takes no body.
		api.MapPost("/payment-charges/{chargeId:guid}/cancel", (Guid chargeId, PaymentChargeService service, CancellationToken ct) => service.CancelAsync(chargeId, ct))
			.WithTags("Billing")
			.RequirePermission("payment.create");

		var settings = api.MapGroup("/payment-settings").WithTags("Payments");
		settings.MapGet("/", (PaymentSettingsService service, CancellationToken ct) => service.GetAsync(ct))
			.RequirePermission("bill.read");
		settings.MapPut("/", (PaymentSettingsRequest request, PaymentSettingsService service, CancellationToken ct) => service.UpdateAsync(request, ct))
			.Validate<PaymentSettingsRequest>()
			.RequirePermission("unit.manage");

		var categories = api.MapGroup("/payment-categories").WithTags("Payments");
		categories.MapGet("/", (PaymentCategoryService service, CancellationToken ct) => service.ListAsync(ct))
			.RequirePermission("bill.read");
		// The lambda is async so it can wrap the service result in a 201 Created response with the
		// new category as the body.
		categories.MapPost("/", async (PaymentCategoryRequest request, PaymentCategoryService service, CancellationToken ct) =>
			{
				PaymentCategoryResponse created = await service.CreateAsync(request, ct);
				return TypedResults.Created($"/api/v1/payment-categories", created);
			})
			.Validate<PaymentCategoryRequest>()
			.RequirePermission("unit.manage");
		categories.MapPut("/{id:guid}", (Guid id, PaymentCategoryRequest request, PaymentCategoryService service, CancellationToken ct) => service.UpdateAsync(id, request, ct))
			.Validate<PaymentCategoryRequest>()
			.RequirePermission("unit.manage");

		var fees = api.MapGroup("/service-fees").WithTags("Payments");
		// cashSessionId is bound from the query string. When it is omitted, SummaryAsync receives
		// null.
		fees.MapGet("/", (Guid? cashSessionId, ServiceFeeService service, CancellationToken ct) => service.SummaryAsync(cashSessionId, ct))
			.RequirePermission("cash.read");
		fees.MapGet("/mine", (ServiceFeeService service, CancellationToken ct) => service.MineAsync(ct))
			.RequirePermission("service.read");
		fees.MapPost("/payouts", ([FromHeader(Name = "Idempotency-Key")] string? idempotencyKey, PayoutRequest request, ServiceFeeService service, CancellationToken ct) => service.PayoutAsync(idempotencyKey, request, ct))
			.Validate<PayoutRequest>()
			.RequirePermission("cash.movement");
	}
}
