using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Options;
using Solretor.Api.Infrastructure;
using Solretor.Contracts;
using Solretor.ServiceDefaults;

namespace Solretor.Api.Shared;

/// <summary>
/// Runs a piece of work as one database transaction on the request's <see cref="MesaDbContext"/>:
/// the work runs, pending changes are saved, and everything commits together — the change, its
/// audit entries and its outbox events. A unit of work started inside another joins it, so only
/// the outermost one commits.
/// </summary>
public sealed class UnitOfWork(
    MesaDbContext db,
    TenantContext tenant,
    OutboxWriter outbox,
    TimeProvider time,
    IOptions<IdempotencyOptions> idempotency)
{
    public const string IdempotencyHeader = "Idempotency-Key";

    /// <summary>Keys are client-generated identifiers; anything longer is not one.</summary>
    private const int MaxKeyLength = 200;

    public async Task<T> RunAsync<T>(Func<CancellationToken, Task<T>> work, CancellationToken ct)
    {
        if (db.Database.CurrentTransaction is not null)
        {
            // Joined: the outer unit of work commits, or rolls everything back.
            var joined = await work(ct);
            await db.SaveChangesAsync(ct);
            return joined;
        }

        await using var transaction = await db.Database.BeginTransactionAsync(ct);
        try
        {
            var result = await work(ct);
            await db.SaveChangesAsync(ct);
            await transaction.CommitAsync(ct);
            outbox.Committed();
            return result;
        }
        catch
        {
            // The rollback (on dispose) undoes the database side; the tracked entities of the
            // failed work are dropped too, or a later save in the same request would write them.
            db.ChangeTracker.Clear();
            throw;
        }
    }

    /// <summary>
    /// Runs <paramref name="work"/> at most once per idempotency key: the first call that commits
    /// stores its response in <c>idempotency_record</c>, and a retry with the same key and the same
    /// request gets that response back without running anything. A retry with the same key and a
    /// different request is refused. A call that failed stored nothing, so its retry runs again.
    /// </summary>
    /// <param name="route">The operation, e.g. "POST /api/v1/bills/{id}/payments"; keys are scoped by it.</param>
    /// <param name="request">Everything that identifies the request; hashed to detect a reused key.</param>
    /// <param name="requiresKey">When false a call without a key just runs once, unprotected.</param>
    public async Task<T> RunIdempotentAsync<T>(
        string route,
        string? idempotencyKey,
        object? request,
        bool requiresKey,
        Func<CancellationToken, Task<T>> work,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(idempotencyKey))
        {
            if (requiresKey)
            {
                throw new RequestValidationException(
                    [new FieldViolation(IdempotencyHeader, "O cabeçalho Idempotency-Key é obrigatório nesta operação.")]);
            }

            return await RunAsync(work, ct);
        }

        var key = idempotencyKey.Trim();
        if (key.Length > MaxKeyLength)
        {
            throw new RequestValidationException(
                [new FieldViolation(IdempotencyHeader, $"O cabeçalho Idempotency-Key aceita até {MaxKeyLength} caracteres.")]);
        }

        var organizationId = tenant.OrganizationId;
        var requestHash = Convert.ToHexStringLower(
            SHA256.HashData(Encoding.UTF8.GetBytes(MesaJson.Serialize(request))));

        return await RunAsync(async token =>
        {
            var connection = db.Database.GetDbConnection();
            var transaction = db.Database.CurrentTransaction!.GetDbTransaction();
            var scope = new { organizationId, route, key };

            // Two retries of the same key in flight wait for each other here, so the second sees
            // the first one's record instead of running the work again. The lock ends with the
            // transaction.
            await connection.ExecuteAsync(new CommandDefinition(
                "select pg_advisory_xact_lock(hashtextextended(@lockKey, 0))",
                new { lockKey = $"idempotency:{organizationId}:{route}:{key}" },
                transaction, cancellationToken: token));

            var stored = await connection.QuerySingleOrDefaultAsync<StoredResponse>(new CommandDefinition(
                """
                select request_hash as RequestHash, response::text as Response, created_at as CreatedAt
                from idempotency_record
                where organization_id = @organizationId and route = @route and idempotency_key = @key
                """,
                scope, transaction, cancellationToken: token));

            // A record older than the retention no longer answers; the key is free again and the
            // row is replaced below.
            var retention = TimeSpan.FromHours(Math.Max(1, idempotency.Value.RetentionHours));
            if (stored is not null
                && new DateTimeOffset(DateTime.SpecifyKind(stored.CreatedAt, DateTimeKind.Utc)) > time.GetUtcNow() - retention)
            {
                if (!string.Equals(stored.RequestHash, requestHash, StringComparison.Ordinal))
                {
                    throw new ConflictException("idempotency_key_reused",
                        "Esta chave de idempotência já foi usada em outra requisição. Gere uma chave nova para uma operação nova.");
                }

                return JsonSerializer.Deserialize<T>(stored.Response, MesaJson.Options)!;
            }

            var result = await work(token);
            await db.SaveChangesAsync(token);

            await connection.ExecuteAsync(new CommandDefinition(
                """
                insert into idempotency_record (organization_id, route, idempotency_key, request_hash, response, created_at)
                values (@organizationId, @route, @key, @requestHash, cast(@response as jsonb), @createdAt)
                on conflict (organization_id, route, idempotency_key)
                do update set request_hash = excluded.request_hash, response = excluded.response, created_at = excluded.created_at
                """,
                new { organizationId, route, key, requestHash, response = MesaJson.Serialize(result), createdAt = time.GetUtcNow() },
                transaction, cancellationToken: token));

            // Records past the retention answer nothing any more; they are swept here, on the
            // write path, instead of by a job of their own.
            await connection.ExecuteAsync(new CommandDefinition(
                "delete from idempotency_record where organization_id = @organizationId and created_at < @cutoff",
                new { organizationId, cutoff = time.GetUtcNow() - retention },
                transaction, cancellationToken: token));
            return result;
        }, ct);
    }

    private sealed class StoredResponse
    {
        public string RequestHash { get; set; } = "";
        public string Response { get; set; } = "null";
        public DateTime CreatedAt { get; set; }
    }
}
