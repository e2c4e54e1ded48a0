using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace Solretor.Licensing;

/// <summary>
/// A impressão digital da máquina: pelo id de fábrica do sistema, nunca por MAC, processador ou
/// disco.
///
/// Sem id de fábrica, gera um identificador aleatório, guardado em um arquivo na pasta indicada:
/// sobrevive a reinício, e uma máquina nova recebe um novo.
/// </summary>
public static class MachineFingerprint
{
    /// <returns>32 caracteres hexadecimais de um hash interno do id. O id nunca sai daqui.</returns>
    public static string Compute(string fallbackDirectory)
    {
        // The fallback file is used only when the platform gives no id.
        var raw = ReadPlatformMachineId() ?? ReadOrCreateFallback(fallbackDirectory);

        // Devolvemos um hash, não o id: o id de fábrica não precisa trafegar nem aparecer em suporte.
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes("solretor:" + raw.Trim()));
        // The prefix and Trim keep the value separate from other hashes of the same id. The result
        // is the first 16 of the 32 SHA-256 bytes, as 32 hex characters.
        return Convert.ToHexStringLower(digest)[..32];
    }

    private static string? ReadPlatformMachineId()
    {
        try
        {
            if (OperatingSystem.IsLinux())
            {
                foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
                {
                    if (File.Exists(path) && File.ReadAllText(path).Trim() is { Length: > 0 } id)
                    {
                        return id;
                    }
                }
            }
            else if (OperatingSystem.IsWindows())
            {
                // O MachineGuid é o identificador de instalação do Windows: gravado uma vez, igual em
                // todo reinício e em todo usuário.
                return Microsoft.Win32.Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string;
            }
            else if (OperatingSystem.IsMacOS())
            {
                return ReadMacPlatformUuid();
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Only these read failures fall back to the file. Any other exception reaches the
            // caller.
            return null;
        }

        return null;
    }

    private static string? ReadMacPlatformUuid()
    {
        using var ioreg = Process.Start(new ProcessStartInfo("ioreg", "-rd1 -c IOPlatformExpertDevice")
        {
            RedirectStandardOutput = true,
            UseShellExecute = false
        });
        if (ioreg is null)
        {
            return null;
        }

        var output = ioreg.StandardOutput.ReadToEnd();
        // Output is read to the end before waiting, so a full pipe cannot stall the child process.
        // The wait is capped at 5 seconds.
        ioreg.WaitForExit(5000);

        foreach (var line in output.Split('\n'))
        {
            if (line.Contains("IOPlatformUUID", StringComparison.Ordinal))
            {
                var parts = line.Split('"');
                // Split on quotes, the value is the second quoted string on the line, index 3.
                return parts.Length >= 4 ? parts[3] : null;
            }
        }

        return null;
    }

    private static string ReadOrCreateFallback(string directory)
    {
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, "machine.id");

        if (File.Exists(path))
        {
            // Content is not trimmed here because Compute trims it. Deleting this file yields a
            // new fingerprint, which shows up as a hardware change.
            return File.ReadAllText(path);
        }

        // "N" gives 32 hex digits without hyphens.
        var generated = Guid.NewGuid().ToString("N");
        File.WriteAllText(path, generated);
        return generated;
    }
}
