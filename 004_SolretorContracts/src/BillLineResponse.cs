namespace Solretor.Contracts;

/// <summary>
/// A bill line.
/// </summary>
/// <param name="Id">Bill-line id.</param>
/// <param name="OrderItemId">Source order item.</param>
/// <param name="TabId">Diner tab; null for table-level.</param>
/// <param name="Description">Order-line description.</param>
/// <param name="Quantity">Quantity.</param>
/// <param name="UnitPriceCents">Unit price in cents.</param>
/// <param name="DiscountCents">Discount in cents.</param>
/// <param name="TotalCents">Line total in cents.</param>
public sealed record BillLineResponse(
    Guid Id,
    Guid OrderItemId,
    Guid? TabId,
    string Description,
    int Quantity,
    long UnitPriceCents,
    long DiscountCents,
    long TotalCents);
