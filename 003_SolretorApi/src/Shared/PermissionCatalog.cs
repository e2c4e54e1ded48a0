/*
 * Resolves role codes to the permission codes granted to any of them, and reads the database only
 * when that role combination has no cached entry. An empty collection returns an empty set without
 * touching the database or the cache.
 */
using System.Collections.Concurrent;
using Dapper;
using Npgsql;

namespace Solretor.Api.Shared;

// Lee asignaciones de permisos por rol desde base de datos y los mantiene en
// caché por conjunto de roles.
public sealed class PermissionCatalog(NpgsqlDataSource dataSource)
{
    private readonly ConcurrentDictionary<string, IReadOnlySet<string>> cache = new(StringComparer.Ordinal);

    public async Task<IReadOnlySet<string>> PermissionsOfAsync(
        IReadOnlyCollection<string> roles,
        CancellationToken ct)
    {
        if (roles.Count == 0)
        {
            return new HashSet<string>();
        }

        // Ordinal sorting makes the key independent of input order: roles [waiter, admin] and
        // [admin, waiter] both give the key admin,waiter.
        var key = string.Join(',', roles.Order(StringComparer.Ordinal));
        if (cache.TryGetValue(key, out var cached))
        {
            return cached;
        }

        await using var connection = await dataSource.OpenConnectionAsync(ct);
        var permissions = await connection.QueryAsync<string>(new CommandDefinition(
            """
            select distinct permission_code from app_role_permission where role_code = any(@roles)
            """,
            new { roles = roles.ToArray() },
            cancellationToken: ct));
        var set = new HashSet<string>(permissions, StringComparer.Ordinal);
        cache[key] = set;
        return set;
    }
}
