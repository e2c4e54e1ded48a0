/*
 * Enums for a service session's state and the kind of service it is.
 */
namespace Solretor.Api.Modules.Service;

public enum ServiceSessionStatus { Open, AwaitingPayment, Closed, Cancelled }

public enum ServiceSessionKind { DineIn, Counter, Takeaway }
