using Dapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Solretor.Api.Infrastructure;

namespace Solretor.Api.Shared;

/// <summary>
/// Human-facing running numbers per restaurant unit (session codes, order numbers), kept in table
/// <c>unit_sequence(restaurant_unit_id, name, last_value)</c>. A number is taken in the caller's
/// transaction: the row stays locked until commit, so two sessions never get the same number and a
/// rolled-back transaction gives its number back.
/// </summary>
public sealed class UnitSequences(MesaDbContext db)
{
    /// <summary>The next value of <paramref name="name"/> for the unit; the first one is 1.</summary>
    public async Task<long> NextAsync(Guid restaurantUnitId, string name, CancellationToken ct)
    {
        var connection = db.Database.GetDbConnection();
        // Opened by EF when a transaction is running; opening it here otherwise keeps EF's own
        // bookkeeping, so EF closes it again after its next command.
        await db.Database.OpenConnectionAsync(ct);
        try
        {
            return await connection.ExecuteScalarAsync<long>(new CommandDefinition(
                """
                insert into unit_sequence (restaurant_unit_id, name, last_value) values (@restaurantUnitId, @name, 1)
                on conflict (restaurant_unit_id, name) do update set last_value = unit_sequence.last_value + 1
                returning last_value
                """,
                new { restaurantUnitId, name },
                transaction: db.Database.CurrentTransaction?.GetDbTransaction(),
                cancellationToken: ct));
        }
        finally
        {
            await db.Database.CloseConnectionAsync();
        }
    }
}
