namespace Solretor.Api.Modules.Payments;

/// <summary>Estado técnico da cobrança.</summary>
public enum ChargeStatus { Pending, Approved, Declined, Failed, Cancelled, Expired, Unapplied }
