/*
 * Enums for payment methods, payment states and the kinds of service-fee entry.
 */
namespace Solretor.Api.Modules.Payments;

public enum PaymentMethod { Cash, Pix, Debit, Credit, Voucher, Courtesy }

public enum PaymentStatus { Captured, Refunded, Voided }

public enum ServiceFeeEntryKind { Accrual, Reversal, Payout }
