/*
 * Checks the server for a newer desktop build and installs it by swapping the running executable's
 * file. CheckAsync filters the offered release by runtime identifier and version. InstallAsync
 * verifies the signed manifest against the trusted key ring, downloads the file, checks its size
 * and hash, then calls Replace, which keeps the old binary under the .anterior suffix. When no
 * writable installed executable is found, _executable is null, so checks return null and installs
 * throw.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Solretor.Contracts;
using Solretor.Licensing;

namespace Solretor.Desktop.Services;

/// <summary>
/// A peça que sobrescreve o binário do caixa, e por isso a que mais precisa ser cética: o que o servidor
/// entrega só passa se quatro coisas valem — a assinatura é do release, o manifesto é este binário, o
/// arquivo é o que o manifesto diz, e a variante é a desta máquina.
/// </summary>
public sealed class DesktopUpdater
{
    public const string PreviousSuffix = ".anterior";
    private const string DownloadSuffix = ".novo";

    private readonly ApiClient _api;
    private readonly LicenseKeyRing _trust;
    private readonly string _currentVersion;
    private readonly string? _executable;
    private readonly string _rid;
    private readonly bool _startProcess;

    public DesktopUpdater(ApiClient api, LicenseKeyRing trust, string currentVersion,
        string? executable, string rid, bool startProcess = true)
    {
        _api = api;
        _trust = trust;
        _currentVersion = currentVersion;
        _executable = executable;
        _rid = rid;
        _startProcess = startProcess;
    }

    /// <summary>Produção: o caminho do processo é a própria release instalada, e as chaves são as embutidas mais as de desenvolvimento.</summary>
    public static DesktopUpdater Create(ApiClient api, string currentVersion) => new(
        api, Trust(), currentVersion, InstalledExecutable(), RuntimeInformation.RuntimeIdentifier);

    /// <summary>
    /// Returns null, which disables updates, when the process path is unknown, when
    /// Solretor.Desktop.dll sits in the base directory, or when the executable's folder fails the
    /// write probe.
    /// </summary>
    private static string? InstalledExecutable()
    {
        var path = Environment.ProcessPath;
        if (path is null
            || File.Exists(Path.Combine(AppContext.BaseDirectory, "Solretor.Desktop.dll")) // `dotnet run`
            || !Writable(Path.GetDirectoryName(path)))
        {
            return null;
        }

        return path;
    }

    /// <summary>
    /// Probes by creating and deleting a uniquely named empty file.
    /// </summary>
    private static bool Writable(string? directory)
    {
        try
        {
            var probe = Path.Combine(directory!, $".solretor-{Guid.NewGuid():N}");
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public bool CanUpdate => _executable is not null;

    /// <summary>
    /// Returns null, not an error, when the server offers nothing, the runtime identifier differs,
    /// or the offered version is not strictly newer.
    /// </summary>
    public async Task<DesktopReleaseResponse?> CheckAsync(CancellationToken ct = default)
    {
        if (_executable is null)
        {
            return null;
        }

        var release = await _api.GetDesktopReleaseAsync(ct).ConfigureAwait(false);
        return release is not null
               && release.Rid == _rid
               && ReleaseVersions.Compare(release.Version, _currentVersion) > 0
            ? release : null;
    }

    public async Task InstallAsync(DesktopReleaseResponse release, CancellationToken ct = default)
    {
        if (_executable is null)
        {
            throw new InvalidOperationException("Este caixa não roda do pacote instalado; atualize pelo pacote.");
        }

        // Rid and version are checked again on the signed manifest, since CheckAsync only read
        // fields of the unsigned response.
        var manifest = ReleaseManifests.Verify(
            Convert.FromBase64String(release.Manifest), Convert.FromBase64String(release.Signature), _trust);
        var expected = manifest.Files.FirstOrDefault(f => f.Path == release.Path)
               ?? throw new ReleaseVerificationException("O manifesto assinado não traz o caixa.");
        if (manifest.Rid != _rid)
        {
            throw new ReleaseVerificationException(
                $"A versão oferecida é para {manifest.Rid}; este caixa roda em {_rid}.");
        }

        if (ReleaseVersions.Compare(manifest.Version, _currentVersion) <= 0)
        {
            throw new ReleaseVerificationException(
                $"A versão assinada {manifest.Version} não é mais nova que {_currentVersion}.");
        }

        var downloaded = _executable + DownloadSuffix;
        try
        {
            await _api.DownloadDesktopAsync(downloaded, ct).ConfigureAwait(false);
            // Because of short-circuiting, a file of the wrong length is rejected without being
            // hashed.
            if (new FileInfo(downloaded).Length != expected.Size
                || ReleaseManifests.Hash(downloaded) != expected.Sha256)
            {
                throw new ReleaseVerificationException(
                    "O arquivo recebido do servidor não confere com o manifesto assinado.");
            }

            Replace(_executable, downloaded);
        }
        finally
        {
            // After a successful Replace the download has already been moved, so this only removes
            // a rejected or partial file.
            if (File.Exists(downloaded))
            {
                File.Delete(downloaded);
            }
        }
    }

    public void Restart()
    {
        if (_executable is not null && _startProcess)
        {
            // Only starts the new process and does not stop the current one.
            Process.Start(new ProcessStartInfo(_executable) { UseShellExecute = false });
        }
    }

    /// Guarda o binário atual como <c>.anterior</c> e volta atrás se a troca falhar.
    internal static void Replace(string executable, string downloaded)
    {
        // File.Move without overwrite throws if the target exists, so an old backup is deleted
        // first.
        var previous = executable + PreviousSuffix;
        if (File.Exists(previous))
        {
            File.Delete(previous);
        }

        File.Move(executable, previous);
        try
        {
            File.Move(downloaded, executable);
        }
        catch
        {
            // Moves the old binary back before rethrowing, so the executable path never stays
            // empty.
            File.Move(previous, executable);
            throw;
        }

        if (!OperatingSystem.IsWindows())
        {
            // O arquivo baixado não traz as permissões do instalado: copia as do anterior.
            File.SetUnixFileMode(executable, File.GetUnixFileMode(previous));
        }
    }

    /// Na inicialização: apaga o <c>.anterior</c> deixado pela última atualização.
    public static void CleanUp()
    {
        // Uses the same detection as Create, so nothing is deleted when running from a build or
        // from an unwritable folder.
        var path = InstalledExecutable();
        if (path is not null)
        {
            try { File.Delete(path + PreviousSuffix); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Adds entries from SOLRETOR_DEV_RELEASE_KEYS, separated by semicolons, to the embedded keys.
    /// For example, dev=keys/dev.pem adds that file's text under the name dev. Entries without '='
    /// or naming a missing file are skipped.
    /// </summary>
    private static LicenseKeyRing Trust()
    {
        var keys = ReleaseKeys.Embedded();
        var overrides = Environment.GetEnvironmentVariable("SOLRETOR_DEV_RELEASE_KEYS") ?? "";
        foreach (var entry in overrides.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var pair = entry.Split('=', 2);
            if (pair.Length == 2 && File.Exists(pair[1]))
            {
                keys.Add(pair[0], File.ReadAllText(pair[1]));
            }
        }

        return keys;
    }
}
