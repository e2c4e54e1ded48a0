/*
 * Defines the uppercase string codes for staff roles, including a distinct WAITER_CASHIER code.
 */
namespace Solretor.Contracts;

public static class RoleCodes
{
    public const string Owner = "OWNER";
    public const string Manager = "MANAGER";
    public const string Waiter = "WAITER";
    public const string Cashier = "CASHIER";
    public const string WaiterCashier = "WAITER_CASHIER";
    public const string Kitchen = "KITCHEN";
}
