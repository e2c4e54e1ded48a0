/*
 * Enums for the couvert charge basis, its entry kinds and payout modes.
 */
namespace Solretor.Api.Modules.Couvert;

public enum CouvertBasis { PerPerson, PerTable }

public enum CouvertEntryKind { Accrual, Reversal, Payout }

public enum CouvertPayoutMode { Full, Percentage }
