/*
 * Copies the request's X-Correlation-Id into the injected CorrelationId, then writes
 * correlation.Value back on the response, on the current trace activity and into the log context.
 */
using Microsoft.AspNetCore.Http;
using Serilog.Context;

namespace Solretor.ServiceDefaults;

// Lê o X-Correlation-Id do request e o devolve ecoando no response.
public sealed class CorrelationIdMiddleware
{
    private readonly RequestDelegate _next;

    public CorrelationIdMiddleware(RequestDelegate next) => _next = next;

    public async Task InvokeAsync(HttpContext context, CorrelationId correlation)
    {
        correlation.Set(context.Request.Headers["X-Correlation-Id"]);
        context.Response.Headers["X-Correlation-Id"] = correlation.Value;
        System.Diagnostics.Activity.Current?.SetTag("solretor.correlation_id", correlation.Value);
        // The CorrelationId log property exists only while the rest of the pipeline runs inside
        // this using block.
        using (LogContext.PushProperty("CorrelationId", correlation.Value))
        {
            await _next(context);
        }
    }
}
