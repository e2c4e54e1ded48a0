/*
 * Holds realtime event names: one complete heartbeat name and seven prefixes, each ending in a
 * dot, that group events by area such as orders, bills or stock.
 */
namespace Solretor.Contracts;

public static class RealtimeEvents
{
    public const string Heartbeat = "heartbeat";
    public const string ServiceSessionPrefix = "service_session.";
    public const string OrderPrefix = "order.";
    public const string ProductionTicketPrefix = "production_ticket.";
    public const string BillPrefix = "bill.";
    public const string CashSessionPrefix = "cash_session.";
    public const string ServiceFeePrefix = "service_fee.";
    public const string StockPrefix = "stock.";
}
