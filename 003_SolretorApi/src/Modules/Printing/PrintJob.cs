namespace Solretor.Api.Modules.Printing;

/// <summary>Tipos de documento da central de impressão.</summary>
public enum PrintDocumentType
{
    /// <summary>
    /// Appending new document types keeps stored job values stable.
    /// </summary>
    OrderTicket, PreBill, Receipt, CashReport, ConsumptionStatement, FiscalReceipt, TestPage
}

/// <summary>
/// Claimed sits between Pending and Printed while a job is being handled.
/// </summary>
public enum PrintJobStatus { Pending, Claimed, Printed, Failed, Cancelled }
