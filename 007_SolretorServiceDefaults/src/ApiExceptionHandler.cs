using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Diagnostics;
using Solretor.Contracts;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Npgsql;


using System.ComponentModel.DataAnnotations;

namespace Solretor.ServiceDefaults;

/// <summary>
/// Global exception handling middleware to transform exceptions into standard API error responses.
/// Maps domain and contract exceptions to appropriate HTTP status codes.
/// </summary>
public sealed class ApiExceptionHandler : IExceptionHandler
{
    private readonly TimeProvider _time;
    private readonly ErrorCatalog _catalog;
    private readonly ILogger<ApiExceptionHandler> _log;

    // PostgreSQL SQLSTATE codes' own to domain
    private const string UniqueViolation = "23505";
    private const string ForeignKeyViolation = "23503";
    private const string CheckViolation = "23514";

    public ApiExceptionHandler(TimeProvider time, ErrorCatalog catalog, ILogger<ApiExceptionHandler> log)
    {
        _time = time;
        _catalog = catalog;
        _log = log;
    }

    /// <summary>
    /// Logs and translates an unhandled exception into the canonical API error envelope.
    /// </summary>
    public async ValueTask<bool> TryHandleAsync(HttpContext context, Exception exception, CancellationToken ct)
    {
        var correlationId = context.RequestServices.GetRequiredService<CorrelationId>().Value;
        var body = Map(exception, correlationId);
        // The hook is optional; when no listener is set, nothing is counted.
        _catalog.Recorded?.Invoke(body.Code);

        // The status is set before the body is written, because headers cannot change once the
        // response has started.
        context.Response.StatusCode = body.Status;
        await context.Response.WriteAsJsonAsync(body, MesaJson.Options, ct);
        // Returning true marks the exception as handled, so no later handler runs; every exception
        // yields a reply.
        return true;
    }

    /// <summary>
    /// Maps an exception to its canonical error envelope. Unknown exceptions never leak their
    /// message or stack to the client; they are logged and returned as <c>internal_error</c>.
    /// </summary>
    private ApiErrorBody Map(Exception exception, string correlationId)
    {
        // Order matters: specific cases are tested first, so a canceled request never falls
        // through to the database or internal-error branches below.
        switch (exception)
        {
            // Deliberate pipeline rejection (EnforceContract.*): already canonical here.
            case RequestValidationException rv:
                return Error(correlationId, rv.Code, rv.Message, rv.Status, rv.Violations);

            // Our own contract in the domain/application layer: the message is deliberate.
            case DomainException de:
                _log.LogDebug("Domain error [{Code}] {Message}", de.Code, de.Message);
                return Error(correlationId, de.Code, de.Message, de.Status);

            // Malformed request the binding rejected (Bad Request body, not a refused contract).
            case BadHttpRequestException bad:
                return Error(correlationId, "bad_request", $"Requisição malformada: {bad.Message}", 400);

            case DbUpdateConcurrencyException concurrency:
                _log.LogDebug(concurrency, "Optimistic concurrency conflict");
                return Error(correlationId, "concurrent_modification",
                    "O registro foi alterado por outra operação. Recarregue e tente de novo.", 409);

            // Also matches TaskCanceledException, since it derives from
            // OperationCanceledException; 499 is a non-standard client-closed status.
            case OperationCanceledException:
                return Error(correlationId, "request_cancelled", "Requisição cancelada.", 499);
        }

        // PostgreSQL errors can arrive wrapped by EF Core/Npgsql, so look for them in the chain.
        var pg = FindPostgres(exception);
        if (pg is not null)
        {
            if (pg.SqlState == UniqueViolation)
            {
                _log.LogDebug(exception, "Unique violation on {Constraint}", pg.ConstraintName);
                // A constraint listed in the catalog gets its own code and message; unnamed or
                // unlisted constraints fall back to the generic conflict reply.
                return pg.ConstraintName is { } constraint && _catalog.KnownConstraints.TryGetValue(constraint, out var known)
                    ? Error(correlationId, known.Code, $"Já existe um registro com este valor de {known.Column}.", 409)
                    : Error(correlationId, "conflict", "A operação conflita com um registro existente.", 409);
            }
            // Foreign-key and check failures share one code and are logged as warnings, unlike
            // unique violations, which are only debug.
            if (pg.SqlState is ForeignKeyViolation or CheckViolation)
            {
                _log.LogWarning(exception, "Data constraint {Constraint} violated", pg.ConstraintName);
                return Error(correlationId, "constraint_violation", "A operação viola uma regra de integridade dos dados.", 409);
            }
        }

        // Database reachable but failing (connection dropped, timeout, a transient server state)
        // is NOT a bug: it gets its own 503 so the logs distinguish outage from error.
        if (pg is not { IsTransient: false } && IsOutage(exception))
        {
            _log.LogError(exception, "Database unavailable");
            return Error(correlationId, "database_unavailable", "Banco de dados indisponível no servidor. Tente novamente em instantes.", 503);
        }

        _log.LogError(exception, "Unhandled failure");
        return Error(correlationId, "internal_error", "Erro interno inesperado.", 500);
    }

    /// <summary>
    /// Every reply carries the request's correlation id and a UTC timestamp from the injected
    /// clock, so tests can fix the time.
    /// </summary>
    private ApiErrorBody Error(string correlationId, string code, string message, int status, IReadOnlyList<FieldViolation>? violations = null)
        => new(code, message, status, correlationId, _time.GetUtcNow(), violations);

    /// <summary>
    /// Navigates the exception chain (EF's <c>DbUpdateException.InnerException</c>, etc.)
    /// looking for the original Npgsql exception.
    /// </summary>
    private static PostgresException? FindPostgres(Exception? exception)
    {
        // Walks only InnerException, not AggregateException.InnerExceptions, and returns the
        // outermost PostgresException found.
        for (var current = exception; current is not null; current = current.InnerException)
            if (current is PostgresException pg) return pg;
        return null;
    }

    /// <summary>
    /// Navigates the exception chain looking for a client-side Npgsql failure or a timeout.
    /// </summary>
    private static bool IsOutage(Exception? exception)
    {
        for (var current = exception; current is not null; current = current.InnerException)
            if (current is NpgsqlException or TimeoutException) return true;
        return false;
    }
}
