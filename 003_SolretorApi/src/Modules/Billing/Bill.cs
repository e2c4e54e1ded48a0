/*
 * Enums for a bill's lifecycle, price adjustments and ways of splitting it.
 */
namespace Solretor.Api.Modules.Billing;

public enum BillStatus { Open, Closed, Cancelled }

public enum AdjustmentKind { Discount, Surcharge, ServiceFee }

public enum SplitMethod { Equal, ByItem, ByTab, ByAmount }
