/*
 * Permission string constants of the form area.action in lower case, where the member name joins
 * both parts in Pascal case, so BillDiscount is bill.discount and SystemUpdate is system.update.
 */
namespace Solretor.Api.Shared;

/// <summary>Permissões de acesso.</summary>
public static class Permissions
{
    /// <summary>
    /// Unit, area, table and station setup each have a single manage value and no separate read
    /// value.
    /// </summary>
    public const string UnitManage = "unit.manage";
    public const string AreaManage = "area.manage";
    public const string TableManage = "table.manage";
    public const string StationManage = "station.manage";
    public const string MenuRead = "menu.read";
    public const string MenuManage = "menu.manage";
    /// <summary>
    /// Service, order, production, bill and cash each have a read value plus finer actions instead
    /// of one manage value.
    /// </summary>
    public const string ServiceRead = "service.read";
    public const string ServiceOpen = "service.open";
    public const string ServiceTransfer = "service.transfer";
    public const string ServiceReopen = "service.reopen";
    public const string OrderRead = "order.read";
    public const string OrderCreate = "order.create";
    public const string OrderSubmit = "order.submit";
    public const string OrderCancel = "order.cancel";
    public const string OrderDeliver = "order.deliver";
    public const string ProductionRead = "production.read";
    public const string ProductionUpdate = "production.update";
    public const string BillRead = "bill.read";
    public const string BillGenerate = "bill.generate";
    public const string BillDiscount = "bill.discount";
    public const string BillClose = "bill.close";
    public const string PaymentCreate = "payment.create";
    public const string PaymentRefund = "payment.refund";
    public const string CashRead = "cash.read";
    public const string CashOpen = "cash.open";
    public const string CashClose = "cash.close";
    /// <summary>
    /// cash.movement shares its member name with AuditActions.CashMovement, but the two are
    /// different strings held in different classes.
    /// </summary>
    public const string CashMovement = "cash.movement";
    public const string AuditRead = "audit.read";
    public const string ReportRead = "report.read";
    public const string CouvertManage = "couvert.manage";
    /// <summary>
    /// Stock pairs read with manage, as menu does above.
    /// </summary>
    public const string StockRead = "stock.read";
    public const string StockManage = "stock.manage";
    /// <summary>
    /// Like couvert.manage above, user, license, print and fiscal each have only a manage value.
    /// </summary>
    public const string UserManage = "user.manage";
    public const string LicenseManage = "license.manage";
    public const string SystemDiagnostics = "system.diagnostics";
    public const string SecurityRecovery = "security.recovery";
    public const string SystemUpdate = "system.update";
    public const string PrintManage = "print.manage";
    public const string FiscalManage = "fiscal.manage";
}
