/*
 * Reports the installation key and the disk encryption state, and issues recovery keys, writing an
 * audit record for each one issued. Status checks encryption of the data directory on its first
 * call and keeps the result in the instance. The encryption requirement comes from options.
 */
using Microsoft.Extensions.Options;
using Solretor.Api.Hosting;
using Solretor.Api.Shared;
using Solretor.Contracts;
namespace Solretor.Api.Modules.Security;
public sealed class SecurityService
{
    private readonly InstallationKeys _keys;
    private readonly ServerPaths _paths;
    private readonly AuditWriter _audit;
    private readonly IOptions<SolretorOptions> _options;
    private DiskEncryptionStatus? _disk;
    public SecurityService(InstallationKeys keys, ServerPaths paths, AuditWriter audit, IOptions<SolretorOptions> options)
    {
        _keys = keys; _paths = paths; _audit = audit; _options = options;
    }
    public SecurityStatusResponse Status()
    {
        // Detection may run external tools, so it runs once per instance and later calls reuse the
        // stored result without refreshing it.
        _disk ??= DiskEncryption.Detect(_paths.DataDirectory);
        return new SecurityStatusResponse(_keys.KeyId, _keys.HasRecoveryKey,
            _disk.State, _disk.Detail, _options.Value.Security.RequireEncryptedDisk);
    }
    public RecoveryKeyResponse IssueRecoveryKey()
    {
        var key = _keys.IssueRecoveryKey();
        _audit.Record("UPDATE", "RecoveryKey", null, "Nova chave de recuperação emitida", null, null);
        return new RecoveryKeyResponse(key, _keys.KeyId);
    }
}
