using System.Diagnostics;
using System.Security.Cryptography;
namespace Solretor.Api.Modules.Security;
/// <summary>
/// Detecção de cifragem de disco em repouso em Windows (EFS/BitLocker), macOS (FileVault) e Linux
/// (LUKS/dm-crypt). Sempre que não for possível confirmar, o estado é UNKNOWN.
/// </summary>
public static class DiskEncryption
{
    /// <summary>
    /// Checks run in this order: Windows, then macOS, and Linux for everything else. Only the
    /// listed exception types become UNKNOWN. Any other exception reaches the caller.
    /// </summary>
    public static DiskEncryptionStatus Detect(string path)
    {
        try
        {
            if (OperatingSystem.IsWindows()) return Windows(path);
            if (OperatingSystem.IsMacOS())
            {
                // Only exit code 0 counts as encrypted. Any other code, including -1 after a
                // timeout, is reported as NOT_ENCRYPTED.
                var code = Run("fdesetup", "isactive", out var text);
                return code == 0
                    ? new DiskEncryptionStatus("ENCRYPTED", "FileVault ativo")
                    : new DiskEncryptionStatus("NOT_ENCRYPTED", "FileVault desligado");
            }
            return Linux(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidOperationException or System.ComponentModel.Win32Exception or FormatException)
        {
            return new DiskEncryptionStatus("UNKNOWN", ex.Message);
        }
    }

    /// <summary>
    /// Ativa o EFS na pasta indicada. Herda para tudo que for criado depois dentro dela.
    /// É uma cifragem por usuário: protege contra outro usuário do SO e contra quem leve
    /// o disco para outra máquina, não contra um administrador logado na sessão do dono.
    /// </summary>
    public static bool TryApplyEfs(string directory)
    {
        // On other systems this returns false without creating the directory.
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            Directory.CreateDirectory(directory);
            File.Encrypt(directory);
            // Success is judged by the attribute read back afterwards, not by Encrypt returning
            // without error.
            return (File.GetAttributes(directory) & FileAttributes.Encrypted) != 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or PlatformNotSupportedException or NotSupportedException)
        {
            return false;
        }
    }

    private static DiskEncryptionStatus Windows(string path)
    {
        // EFS is only checked when the path is an existing directory. Otherwise the BitLocker
        // state of the drive root decides.
        if (Directory.Exists(path) && (File.GetAttributes(path) & FileAttributes.Encrypted) != 0)
            return new DiskEncryptionStatus("ENCRYPTED", "EFS na pasta de dados");
        // For example, "C:\data" gives the root "C:\", which is trimmed to "C:" for -MountPoint.
        var drive = Path.GetPathRoot(Path.GetFullPath(path))!.TrimEnd('\\');
        // The drive sits inside a PowerShell single-quoted string, so each quote is doubled.
        var quotedDrive = drive.Replace("'", "''");
        var code = Run("powershell", $"-NoProfile -Command \"(Get-BitLockerVolume -MountPoint '{quotedDrive}').ProtectionStatus\"", out var text);
        if (code != 0)
            return new DiskEncryptionStatus("UNKNOWN", "Não foi possível consultar o BitLocker");
        // Only the exact text "On" counts as protected.
        return text.Trim() == "On"
            ? new DiskEncryptionStatus("ENCRYPTED", $"BitLocker em {drive}")
            : new DiskEncryptionStatus("NOT_ENCRYPTED", $"BitLocker desligado em {drive}");
    }

    /// <summary>
    /// Procura no mountinfo o ponto de montagem mais específico que contém o caminho e
    /// percorre o dispositivo de bloco por baixo de mapeadores até achar uma camada
    /// dm-crypt. Funciona para LUKS em partição, em LVM e em disco inteiro.
    /// </summary>
    private static DiskEncryptionStatus Linux(string path)
    {
        var full = Path.GetFullPath(path);
        // In mountinfo, field 4 is the mount point and field 2 is major:minor. Matching on prefix
        // plus "/" keeps /data from matching /database. The longest match wins, and "/" matches
        // every path as the last fallback.
        var entry = File.ReadAllLines("/proc/self/mountinfo")
            .Select(line => line.Split(' '))
            .Where(f => f.Length > 4 && (full == f[4] || full.StartsWith(f[4].TrimEnd('/') + "/", StringComparison.Ordinal) || f[4] == "/"))
            .OrderByDescending(f => f[4].Length)
            .FirstOrDefault() ?? throw new InvalidOperationException("mount not found");
        var device = entry[2];
        // The filesystem type follows the "-" separator, because the number of optional fields
        // before it varies.
        var fs = entry[Array.IndexOf(entry, "-") + 1];
        // Major number 0 means there is no block device behind the mount, so nothing can be
        // walked.
        if (device.StartsWith("0:", StringComparison.Ordinal))
            return new DiskEncryptionStatus("UNKNOWN", $"sistema de arquivos {fs} sem dispositivo de bloco");
        return CryptLayer($"/sys/dev/block/{device}", 0)
            ? new DiskEncryptionStatus("ENCRYPTED", "LUKS/dm-crypt")
            : new DiskEncryptionStatus("NOT_ENCRYPTED", $"{fs} sem dm-crypt");
    }

    private static bool CryptLayer(string sysDevice, int depth)
    {
        // The depth limit of 8 bounds the recursion through stacked mapper layers.
        if (depth > 8 || !Directory.Exists(sysDevice)) return false;
        var uuid = Path.Combine(sysDevice, "dm", "uuid");
        // A dm uuid starting with "CRYPT-" marks a dm-crypt layer.
        if (File.Exists(uuid) && File.ReadAllText(uuid).StartsWith("CRYPT-", StringComparison.Ordinal))
            return true;
        var slaves = Path.Combine(sysDevice, "slaves");
        return Directory.Exists(slaves) && Directory.EnumerateDirectories(slaves)
            .Any(s => CryptLayer(s, depth + 1));
    }

    private static int Run(string file, string arguments, out string output)
    {
        var psi = new ProcessStartInfo(file, arguments)
        {
            RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, CreateNoWindow = true,
        };
        using var p = Process.Start(psi) ?? throw new InvalidOperationException($"{file} did not start");
        var reading = p.StandardOutput.ReadToEndAsync();
        // After 15 seconds the process is killed and -1 is returned, which callers treat as
        // failure.
        if (!p.WaitForExit(TimeSpan.FromSeconds(15))) { p.Kill(); output = string.Empty; return -1; }
        output = reading.Result;
        return p.ExitCode;
    }
}
