/*
 * Holds the process-wide trace source and meter, together with the instruments other code adds to,
 * such as OutboxRelay counting relayed rows and failed cycles. Every instrument is created once
 * from the single static Meter, so all metrics are published under one meter name.
 */
using System.Diagnostics;
using System.Diagnostics.Metrics;

namespace Solretor.Api.Shared;

// Nombre de la fuente compartida de trazas y metricas.
public static class Telemetry
{
    public const string Name = "Solretor";

    /// <summary>
    /// Source and Meter share Name, so a listener or exporter configured for that one name receives
    /// both traces and metrics.
    /// </summary>
    public static readonly ActivitySource Source = new(Name);
    public static readonly Meter Meter = new(Name);

    /// <summary>
    /// Counters only accumulate the amounts callers pass: for example, one per failed outbox cycle,
    /// or a whole batch count for relayed events.
    /// </summary>
    public static readonly Counter<long> SessionsOpened = Meter.CreateCounter<long>("solretor.service_sessions.opened");
    public static readonly Counter<long> OrdersSubmitted = Meter.CreateCounter<long>("solretor.orders.submitted");
    public static readonly Counter<long> OrderItemsSubmitted = Meter.CreateCounter<long>("solretor.order_items.submitted");
    public static readonly Counter<long> TicketsCompleted = Meter.CreateCounter<long>("solretor.production_tickets.completed");
    public static readonly Counter<long> BillsClosed = Meter.CreateCounter<long>("solretor.bills.closed");
    public static readonly Counter<long> PaymentsRegistered = Meter.CreateCounter<long>("solretor.payments.registered");
    public static readonly Counter<long> CashSessionsClosed = Meter.CreateCounter<long>("solretor.cash_sessions.closed");
    public static readonly Counter<long> PrintJobsEnqueued = Meter.CreateCounter<long>("solretor.print_jobs.enqueued");
    public static readonly Counter<long> FiscalDocumentsRecorded = Meter.CreateCounter<long>("solretor.fiscal_documents.recorded");
    public static readonly Counter<long> FiscalDocumentsAuthorized = Meter.CreateCounter<long>("solretor.fiscal_documents.authorized");
    public static readonly Counter<long> PrintJobsFailed = Meter.CreateCounter<long>("solretor.print_jobs.failed");
    public static readonly Counter<long> Logins = Meter.CreateCounter<long>("solretor.auth.logins");
    public static readonly Counter<long> OutboxRelayed = Meter.CreateCounter<long>("solretor.outbox.relayed");
    public static readonly Counter<long> OutboxFailures = Meter.CreateCounter<long>("solretor.outbox.failures");
    public static readonly Counter<long> ApiErrors = Meter.CreateCounter<long>("solretor.api.errors");
    /// <summary>
    /// Unlike the counters, this records a distribution of values, in milliseconds as the declared
    /// unit states.
    /// </summary>
    public static readonly Histogram<double> SubmitDuration = Meter.CreateHistogram<double>("solretor.orders.submit.duration", unit: "ms");
}
