namespace Solretor.Printing;

using System.Text.Json;

/// <summary>
/// Drains the queue of print jobs addressed to this machine and prints each
/// one locally.
/// </summary>
public sealed class PrintDispatcher
{
    private readonly IPrintJobSource source;
    private readonly TimeSpan idleDelay;
    private readonly Action<string>? log;

    public PrintDispatcher(IPrintJobSource source, TimeSpan idleDelay, Action<string>? log = null)
    {
        this.source = source;
        this.idleDelay = idleDelay;
        this.log = log;
    }

    /// <summary>Prints everything that is currently queued. Returns the number handled.</summary>
    public async Task<int> DrainAsync(CancellationToken ct)
    {
        var handled = 0;
        // Jobs are taken one at a time until the source returns null, and each is acknowledged
        // before the next is fetched; a job whose failure is not one of the reported kinds throws
        // out of the loop unacknowledged.
        while (await source.NextAsync(ct) is { } job)
        {
            await PrintAsync(job, ct);
            handled++;
        }

        return handled;
    }

    /// <summary>Background loop: drain now, then again after each idle period.</summary>
    public async Task RunAsync(CancellationToken ct)
    {
        var backoff = TimeSpan.Zero;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await DrainAsync(ct);
                // A full drain resets the backoff, so the next failure starts again at 2 seconds.
                backoff = TimeSpan.Zero;
                await Task.Delay(idleDelay, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception exception)
            {
                // Backoff doubles from a floor of 2 seconds up to a cap of 60: 2, 4, 8, 16, 32,
                // 60, 60.
                backoff = TimeSpan.FromSeconds(Math.Min(60, Math.Max(2, backoff.TotalSeconds * 2)));
                log?.Invoke($"Fila de impressão indisponível ({exception.Message}); nova tentativa em {backoff.TotalSeconds:0} s");
                // Cancellation during the pause must end the loop rather than escape from
                // RunAsync.
                try { await Task.Delay(backoff, ct); } catch (OperationCanceledException) { break; }
            }
        }
    }

    /// <summary>
    /// Parse, render and send all run inside one try, so a configuration, rendering or transport
    /// failure of a known kind is recorded against this job instead of stalling the queue.
    /// </summary>
    private async Task PrintAsync(DispatchJob job, CancellationToken ct)
    {
        string? error = null;
        try
        {
            var printer = PrinterSettings.Parse(job.PrinterKind, job.Connection);
            var data = DocumentRenderer.Render(job.DocumentType, job.Payload, printer);
            await PrinterTransport.SendAsync(printer, data, ct);
        }
        // Only outcomes we can report usefully are recorded against the job;
        // anything stranger propagates and the job is not acknowledged.
        catch (Exception exception) when (exception is PrinterUnavailableException
                                              or PrinterConfigurationException
                                              or UnsupportedDocumentException
                                              or JsonException)
        {
            error = $"{job.PrinterName}: {exception.Message}";
        }

        log?.Invoke(error is null
            ? $"Impresso {job.DocumentType} em {job.PrinterName}"
            : $"Falha ao imprimir {job.DocumentType}: {error}");

        // Success is signalled by the absence of an error text; the acknowledgement itself may
        // still throw and reach RunAsync's retry.
        await source.AcknowledgeAsync(job.Id, error is null, error, ct);
    }
}
