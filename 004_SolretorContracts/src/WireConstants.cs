/*
 * Fixed wire texts that requests and responses carry for each closed set of values. A contract
 * field marked with WireValues naming one of these classes accepts only that class's public string
 * constants, compared exactly, so adding, renaming or removing a constant changes which request
 * values pass validation.
 */
namespace Solretor.Contracts;

public static class PaymentMethods
{
    public const string Cash = "CASH";
    public const string Pix = "PIX";
    public const string Debit = "DEBIT";
    public const string Credit = "CREDIT";
    public const string Voucher = "VOUCHER";
    public const string Courtesy = "COURTESY";
}

public static class OrderStatuses
{
    public const string Draft = "DRAFT";
    public const string Submitted = "SUBMITTED";
    /// <summary>
    /// This matches the UPPER_SNAKE text WireEnum gives a member named InPreparation.
    /// </summary>
    public const string InPreparation = "IN_PREPARATION";
    public const string Ready = "READY";
    public const string Delivered = "DELIVERED";
    public const string Cancelled = "CANCELLED";
}

public static class FiscalStatuses
{
    public const string Pending = "PENDING";
    public const string Authorized = "AUTHORIZED";
    public const string Rejected = "REJECTED";
    public const string Cancelled = "CANCELLED";
    public const string Contingency = "CONTINGENCY";
}

public static class FiscalIssuers
{
    public const string None = "NONE";
    public const string Focus = "FOCUS";
    public const string Direct = "DIRECT";
}

/// <summary>
/// The service fee is an adjustment of its own kind on the server, but it is never requested as
/// one: it has its own route.
/// </summary>
public static class AdjustmentKinds
{
    public const string Discount = "DISCOUNT";
    public const string Surcharge = "SURCHARGE";
}

public static class ChargeChannels
{
    /// <summary>
    /// Two words joined in UPPER_SNAKE, like WireEnum's form of PixQr.
    /// </summary>
    public const string PixQr = "PIX_QR";
    public const string Terminal = "TERMINAL";
}

public static class ChargeStatuses
{
    public const string Pending = "PENDING";
    public const string Approved = "APPROVED";
    public const string Declined = "DECLINED";
    public const string Failed = "FAILED";
    public const string Cancelled = "CANCELLED";
    public const string Expired = "EXPIRED";
    public const string Unapplied = "UNAPPLIED";
}

public static class Editions
{
    public const string Real = "REAL";
    public const string Demo = "DEMO";
}

/// <summary>Where a unit's kitchen is told of new items: the production board, the printer, or both.</summary>
public static class KitchenNotices
{
    public const string Screen = "SCREEN";
    public const string Printer = "PRINTER";
    public const string Both = "BOTH";

    /// <summary>
    /// Constant patterns compare strings exactly, so null, an unknown value or another casing such
    /// as "screen" gives false here and in the two checks below; PRINTER alone has no board.
    /// </summary>
    public static bool HasBoard(string? notice) => notice is Screen or Both;

    public static bool Prints(string? notice) => notice is Printer or Both;

    /// <summary>
    /// Null is invalid here, unlike under WireValues, which lets null pass.
    /// </summary>
    public static bool IsValid(string? notice) => notice is Screen or Printer or Both;
}
