namespace Solretor.Api.Modules.Payments;

/// <summary>
/// Money received on a bill. Amounts are whole cents; <see cref="NetCents"/> is what still stands
/// after refunds. Cash carries the tendered amount and the change given back.
/// </summary>
public sealed class Payment
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid RestaurantUnitId { get; set; }
    public Guid BillId { get; set; }
    public Guid? BillSplitPartId { get; set; }
    public Guid? CashSessionId { get; set; }
    public Guid? PaymentCategoryId { get; set; }
    /// <summary>The terminal or Pix charge the payment came from, when it came from one.</summary>
    public Guid? PaymentChargeId { get; set; }
    public PaymentMethod Method { get; set; }
    public PaymentStatus Status { get; set; } = PaymentStatus.Captured;
    public long AmountCents { get; set; }
    public long RefundedCents { get; set; }
    public long? TenderedCents { get; set; }
    public long ChangeCents { get; set; }
    public string? Reference { get; set; }
    public string? Reason { get; set; }
    public string? CardBrand { get; set; }
    public string? AuthorizationCode { get; set; }
    public string? Nsu { get; set; }
    public string? AcquirerCnpj { get; set; }
    public string? TerminalId { get; set; }
    /// <summary>Approved by the terminal or the bank itself, not typed in by the cashier.</summary>
    public bool Integrated { get; set; }
    public Guid CreatedByUserId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? VoidedAt { get; set; }

    /// <summary>What the payment still holds: the amount less what was refunded.</summary>
    public long NetCents => AmountCents - RefundedCents;
}

/// <summary>One refund of a payment; a payment may be refunded in several parts.</summary>
public sealed class PaymentRefund
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid PaymentId { get; set; }
    public long AmountCents { get; set; }
    public string Reason { get; set; } = "";
    public Guid CreatedByUserId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}

/// <summary>
/// A payment form of the unit ("Visa na Stone", "Pix do Itaú"). Its method never changes once
/// created. The system forms, one per method, are created on demand and always exist.
/// </summary>
public sealed class PaymentCategory
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid RestaurantUnitId { get; set; }
    public string Name { get; set; } = "";
    public PaymentMethod Method { get; set; }
    /// <summary>Created by the system; a payment without a chosen form falls on it.</summary>
    public bool System { get; set; }
    public bool Active { get; set; } = true;
    public int DisplayOrder { get; set; }
    /// <summary>CNPJ of the acquirer behind the form, digits only.</summary>
    public string? AcquirerCnpj { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }

    /// <summary>
    /// The system forms: every method has one, so a payment that names no form is still counted
    /// under its method.
    /// </summary>
    public static IReadOnlyList<(PaymentMethod method, string name, int order)> Defaults { get; } =
    [
        (PaymentMethod.Cash, "Dinheiro", 1),
        (PaymentMethod.Pix, "Pix", 2),
        (PaymentMethod.Debit, "Débito", 3),
        (PaymentMethod.Credit, "Crédito", 4),
        (PaymentMethod.Voucher, "Vale", 5),
        (PaymentMethod.Courtesy, "Cortesia", 6),
    ];

    /// <summary>New forms are only of methods that pass through an institution; cash and courtesy have theirs.</summary>
    public static bool MayAddFor(PaymentMethod method) =>
        method is PaymentMethod.Pix or PaymentMethod.Debit or PaymentMethod.Credit or PaymentMethod.Voucher;

    /// <summary>Cash is counted at every close, so its form stays active.</summary>
    public bool MayDeactivate => Method != PaymentMethod.Cash;
}

/// <summary>
/// A charge sent to the card terminal or to the Pix channel (the unit's static QR or the bank).
/// It is pending until the provider, or the cashier for a static QR, closes it; only an approval
/// turns it into a <see cref="Payment"/>.
/// </summary>
public sealed class PaymentCharge
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid RestaurantUnitId { get; set; }
    public Guid BillId { get; set; }
    public Guid? BillSplitPartId { get; set; }
    public Guid? CashSessionId { get; set; }
    public Guid PaymentCategoryId { get; set; }
    public ChargeProvider Provider { get; set; }
    public PaymentMethod Method { get; set; }
    public ChargeStatus Status { get; set; } = ChargeStatus.Pending;
    public long AmountCents { get; set; }
    /// <summary>Our reference: the Pix txid, or the id the terminal is given.</summary>
    public string Reference { get; set; } = "";
    /// <summary>The provider's own id for the charge; null until the provider took it.</summary>
    public string? ProviderReference { get; set; }
    /// <summary>Pix copia e cola.</summary>
    public string? QrPayload { get; set; }
    public string? AuthorizationCode { get; set; }
    public string? Nsu { get; set; }
    public string? CardBrand { get; set; }
    /// <summary>What the provider or the server last said about the charge, for the cashier.</summary>
    public string? Detail { get; set; }
    /// <summary>Serial of the terminal the charge was sent to.</summary>
    public string? TerminalDevice { get; set; }
    public DateTimeOffset? ExpiresAt { get; set; }
    public DateTimeOffset? CancelRequestedAt { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }
    public Guid CreatedByUserId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }

    public bool IsPending => Status == ChargeStatus.Pending;

    /// <summary>
    /// Charged through the Pix channel (static QR or bank), not through the terminal: the channel
    /// only charges Pix, and the terminal never does.
    /// </summary>
    public bool IsPixQr => Method == PaymentMethod.Pix;

    /// <summary>Closes the charge in a final status.</summary>
    public void Finish(ChargeStatus status, string? detail, DateTimeOffset now)
    {
        Status = status;
        Detail = detail;
        CompletedAt = now;
        UpdatedAt = now;
    }
}

/// <summary>The unit's receiving data: the static Pix key and the receiver as the bank shows it.</summary>
public sealed class PaymentSettings
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid RestaurantUnitId { get; set; }
    public string? PixKey { get; set; }
    public string? PixMerchantName { get; set; }
    public string? PixMerchantCity { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}

/// <summary>
/// One movement of a waiter's service fee: an accrual on a payment (positive), its reversal on a
/// refund or a payout to the waiter (both negative). The waiter's balance is the plain sum.
/// </summary>
public sealed class ServiceFeeEntry
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid RestaurantUnitId { get; set; }
    public Guid WaiterUserId { get; set; }
    public ServiceFeeEntryKind Kind { get; set; }
    public long AmountCents { get; set; }
    public Guid? CashSessionId { get; set; }
    public Guid? PaymentId { get; set; }
    public Guid? BillId { get; set; }
    public Guid? ServiceSessionId { get; set; }
    /// <summary>A payout taken from the drawer.</summary>
    public bool FromDrawer { get; set; }
    public string? Reason { get; set; }
    public Guid CreatedByUserId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}
