/*
 * Finds values in each listed table column that lack the 'enc1:' prefix, encrypts them and writes
 * them back, returning how many changed. One connection serves every column, and each batch of up
 * to 500 rows is read, then updated in its own transaction.
 */
using Dapper;
using Solretor.Api.Shared;
using Npgsql;

namespace Solretor.Api.Infrastructure;

/// <summary>
/// At-rest encryption of the <see cref="EncryptedColumns"/> set. This class backfills rows that still
/// hold plaintext, in batches committed one at a time, so a crash mid-backfill just resumes on the
/// next run.
/// </summary>
public static class DataEncryption
{
    private const int Batch = 500;

    public static async Task<int> EncryptLegacyAsync(NpgsqlDataSource dataSource, FieldCipher cipher, ILogger log, CancellationToken ct)
    {
        var total = 0;
        await using var connection = await dataSource.OpenConnectionAsync(ct);
        foreach (var (table, column, key) in EncryptedColumns.All)
        {
            var aad = EncryptedColumns.Aad(table, column);
            while (true)
            {
                // No ordering or offset is needed, because updated rows stop matching the prefix
                // filter, so the next read returns only rows still left. An empty result ends this
                // column.
                var rows = (await connection.QueryAsync<(Guid Id, string Value)>(
                    new CommandDefinition(
                        $"select \"{key}\", \"{column}\" from \"{table}\" where \"{column}\" is not null and \"{column}\" not like 'enc1:%' limit {Batch}",
                        cancellationToken: ct))).ToList();
                if (rows.Count == 0)
                    break;

                // An exception before commit leaves this batch unchanged, while earlier batches
                // stay committed.
                await using var transaction = await connection.BeginTransactionAsync(ct);
                foreach (var (id, value) in rows)
                    await connection.ExecuteAsync(
                        new CommandDefinition(
                            $"update \"{table}\" set \"{column}\" = @encrypted where \"{key}\" = @id",
                            new { encrypted = cipher.Encrypt(value, aad), id },
                            transaction: transaction,
                            cancellationToken: ct));
                await transaction.CommitAsync(ct);
                total += rows.Count;
            }
        }

        // A run with nothing to encrypt logs nothing and returns zero.
        if (total > 0)
            log.LogInformation("Encrypted {Count} sensitive values written before encryption at rest", total);
        return total;
    }
}
