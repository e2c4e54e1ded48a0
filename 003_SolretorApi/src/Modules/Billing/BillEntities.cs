using Solretor.ServiceDefaults;

namespace Solretor.Api.Modules.Billing;

/// <summary>
/// The bill of a service session: one per session. Every <c>*Cents</c> total is whole cents and is
/// written only by <see cref="BillingService.RecalculateAsync"/>, as a consequence of the lines,
/// adjustments, couvert and payments; nothing else sets them.
/// </summary>
public sealed class Bill
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid RestaurantUnitId { get; set; }
    public Guid ServiceSessionId { get; set; }
    public BillStatus Status { get; set; } = BillStatus.Open;

    /// <summary>A fraction in [0, 1], four decimal places (two percentage decimals).</summary>
    public decimal ServiceFeeRate { get; set; }

    public long SubtotalCents { get; set; }
    public long ItemDiscountCents { get; set; }
    public long BillDiscountCents { get; set; }
    public long SurchargeCents { get; set; }
    public long ServiceFeeCents { get; set; }
    public long CouvertCents { get; set; }
    public long TotalCents { get; set; }
    /// <summary>Net of refunds, over the payments that were not voided.</summary>
    public long PaidCents { get; set; }
    public long RefundedCents { get; set; }
    /// <summary>Total minus net paid; negative when the bill was overpaid.</summary>
    public long BalanceCents { get; set; }

    // ---- the couvert, copied from the attraction when the bill is issued
    public Guid? CouvertAttractionId { get; set; }
    /// <summary>The attraction's name; null when the bill carries no couvert.</summary>
    public string? CouvertAttraction { get; set; }
    public long CouvertUnitCents { get; set; }
    public int CouvertPeople { get; set; }
    public int CouvertExemptPeople { get; set; }
    public bool CouvertWaived { get; set; }

    public DateTimeOffset IssuedAt { get; set; }
    public DateTimeOffset? ClosedAt { get; set; }

    /// <summary>
    /// A bill closes only with nothing left to pay and nothing paid beyond the total: an open
    /// balance is collected first, and an overpayment is refunded first.
    /// </summary>
    public void EnsureSettled()
    {
        if (BalanceCents > 0)
            throw new BusinessRuleException("outstanding_balance",
                $"A conta tem saldo em aberto de {Money.OfCents(BalanceCents).Display()}.");
        // A negative balance means overpayment; it is refused instead of being closed with money
        // to give back.
        if (BalanceCents < 0)
            throw new BusinessRuleException("outstanding_balance",
                $"A conta recebeu {Money.OfCents(-BalanceCents).Display()} a mais que o total: estorne a diferença antes de fechar.");
    }
}

/// <summary>
/// One line of the bill, mirrored from an order item of the session. The total is
/// unit price (modifiers included) times quantity, less the line's own discount.
/// </summary>
public sealed class BillLine
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid BillId { get; set; }
    public Guid OrderItemId { get; set; }
    public Guid? TabId { get; set; }
    /// <summary>The product sold, for the fiscal record of the sale.</summary>
    public Guid ProductId { get; set; }
    public string Description { get; set; } = "";
    public int Quantity { get; set; }
    public long UnitPriceCents { get; set; }
    public long DiscountCents { get; set; }
    public long TotalCents { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}

/// <summary>
/// A bill-level discount or surcharge. <see cref="Rate"/> is set when the amount was computed from a
/// rate; the amount is what counts.
/// </summary>
public sealed class BillAdjustment
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid BillId { get; set; }
    public AdjustmentKind Kind { get; set; }
    public long AmountCents { get; set; }
    public decimal? Rate { get; set; }
    public string Reason { get; set; } = "";
    public Guid CreatedByUserId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}

/// <summary>
/// One part of a split bill. <see cref="Settled"/> is kept by the recalculation from the payments
/// that name the part.
/// </summary>
public sealed class BillSplitPart
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid BillId { get; set; }
    public SplitMethod Method { get; set; }
    public string Label { get; set; } = "";
    /// <summary>Set for a split by tab: the tab the part charges.</summary>
    public Guid? TabId { get; set; }
    public long AmountCents { get; set; }
    public bool Settled { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}

/// <summary>The bill lines a split part was made of, for a split by item.</summary>
public sealed class BillSplitPartLine
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid BillSplitPartId { get; set; }
    public Guid BillLineId { get; set; }
}
