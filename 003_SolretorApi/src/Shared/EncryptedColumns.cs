namespace Solretor.Api.Shared;

/// <summary>
/// The columns holding personal or secret data encrypted at rest by <see cref="FieldCipher"/>. The
/// list matches the converters in <see cref="Infrastructure.MesaDbContext"/>; the backfill
/// (<see cref="Infrastructure.DataEncryption"/>) and the restore test walk it to find every
/// encrypted value.
/// </summary>
public static class EncryptedColumns
{
    /// <summary>Table, column and the table's key column, all as named in the database.</summary>
    public static IReadOnlyList<(string Table, string Column, string Key)> All { get; } =
    [
        ("app_user", "display_name", "id"),
        ("app_user", "email", "id"),
        ("app_user", "phone", "id"),
        ("payment", "reference", "id"),
        ("payment", "authorization_code", "id"),
        ("payment", "nsu", "id"),
        ("payment_charge", "provider_reference", "id"),
        ("payment_charge", "qr_payload", "id"),
        ("payment_charge", "authorization_code", "id"),
        ("payment_charge", "nsu", "id"),
        ("payment_settings", "pix_key", "id"),
        ("fiscal_profile", "csc_token", "id"),
        ("installation", "renewal_token", "id"),
        ("tab", "customer_name", "id"),
        ("tab", "customer_phone", "id"),
        ("tab", "customer_document", "id"),
    ];

    /// <summary>
    /// The associated data binding a ciphertext to its place: "table.column". Changing the format
    /// makes every stored value fail to decrypt.
    /// </summary>
    public static string Aad(string table, string column) => table + "." + column;
}
