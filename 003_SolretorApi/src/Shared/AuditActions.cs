/*
 * String constants naming audited actions, where each value is its member name in upper snake
 * case, so LoginFailed is LOGIN_FAILED and PermissionChange is PERMISSION_CHANGE.
 */
namespace Solretor.Api.Shared;

/// <summary>Ações registradas na auditoria.</summary>
public static class AuditActions
{
    /// <summary>
    /// Because these are const fields, their strings are copied into the calling assemblies at
    /// compile time, so a changed value reaches callers only after those assemblies are rebuilt.
    /// </summary>
    public const string Create = "CREATE";
    public const string Update = "UPDATE";
    public const string Cancel = "CANCEL";
    public const string Close = "CLOSE";
    public const string Transfer = "TRANSFER";
    public const string Reopen = "REOPEN";
    public const string PermissionChange = "PERMISSION_CHANGE";
    /// <summary>
    /// Successful and failed logins have separate values, LOGIN and LOGIN_FAILED, so the two can be
    /// told apart by the value alone.
    /// </summary>
    public const string Login = "LOGIN";
    public const string LoginFailed = "LOGIN_FAILED";
    public const string Logout = "LOGOUT";
    public const string CredentialChange = "CREDENTIAL_CHANGE";
    public const string License = "LICENSE";
    public const string Print = "PRINT";
    public const string PrintRetry = "PRINT_RETRY";
    public const string Discount = "DISCOUNT";
    public const string Courtesy = "COURTESY";
    public const string Payment = "PAYMENT";
    public const string Refund = "REFUND";
    public const string CashMovement = "CASH_MOVEMENT";
    public const string ServiceFee = "SERVICE_FEE";
    public const string Couvert = "COUVERT";
    public const string PriceChange = "PRICE_CHANGE";
    public const string SupportBundle = "SUPPORT_BUNDLE";
}
