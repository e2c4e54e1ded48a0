namespace Solretor.Api.Modules.Backup;

/// <summary>Why a backup was taken (travels to the backup *_meta.json).</summary>
public static class BackupReasons
{
    /// <summary>
    /// These strings are written into backup metadata; changing them breaks matching on backups
    /// already taken.
    /// </summary>
    public const string Daily = "diario";
    public const string CashClose = "fechamento-caixa";
    public const string Manual = "manual";
    public const string BeforeUpdate = "antes-atualizacao";
}
