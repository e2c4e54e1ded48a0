/*
 * Enums for a cash session's state and the kinds of cash movement.
 */
namespace Solretor.Api.Modules.Cash;

public enum CashSessionStatus { Open, Closed }

public enum CashMovementKind
{
    Opening, Supply, Withdrawal, Payment, Refund, Adjustment, ServiceFee, Couvert
}
