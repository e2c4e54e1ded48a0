using System.IO.Compression;
using Microsoft.AspNetCore.Mvc;
using Solretor.Api.Hosting;
using Solretor.Api.Shared;
using Solretor.Contracts;
using Solretor.Licensing;
using Solretor.ServiceDefaults;

namespace Solretor.Api.Modules.Updates;

public static class UpdateEndpoints
{
    // Liberal para o pacote.
    private const long MaxPackageBytes = 1024L * 1024 * 1024;

    public static void MapUpdates(this RouteGroupBuilder api)
    {
        var group = api.MapGroup("/updates").WithTags("Updates");

        group.MapGet("/", (UpdateService service, UpdateDownloader downloader) =>
                service.Status() with { Online = downloader.Status() })
            .RequirePermission("system.diagnostics");

        group.MapPost("/packages", async (HttpContext http, UpdateService service, CancellationToken ct) =>
            {
                var feature = http.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>();
                // The limit can only be raised before the body is read. Under a server or host
                // that makes the feature read-only, the server's default limit stays in force.
                if (feature is { IsReadOnly: false })
                    feature.MaxRequestBodySize = MaxPackageBytes;
                return await service.StageAsync(http.Request.Body, ct);
            })
            .Accepts<Stream>("application/octet-stream")
            .Produces<StagedUpdateResponse>()
            .RequirePermission("system.update");

        group.MapPost("/check", async (UpdateService service, UpdateDownloader downloader, CancellationToken ct) =>
            {
                await downloader.CheckAsync(ct);
                return service.Status() with { Online = downloader.Status() };
            })
            .RequirePermission("system.update");

        group.MapPost("/{version}/apply", (string version, UpdateService service, CancellationToken ct) =>
                service.ApplyAsync(version, ct))
            .RequirePermission("system.update");
    }

    // Público, como os releases: o desktop que o instalador pôs ao lado do servidor descobre o
    // que há para baixar.
    public static void MapDesktopUpdates(this RouteGroupBuilder publicApi)
    {
        publicApi.MapGet("/updates/desktop", (UpdateService service) =>
                service.Desktop() is { } desktop ? Results.Ok(desktop) : Results.NotFound())
            .Produces<DesktopReleaseResponse>()
            .WithTags("Updates");

        // O arquivo, escoado pelo cabo: o cliente confere o hash do manifesto assinado antes de aceitar.
        publicApi.MapGet("/updates/desktop/file", (UpdateService service) =>
        {
            var file = service.DesktopFile();
            return file is null ? Results.NotFound() : Results.File(file, "application/octet-stream", Path.GetFileName(file));
        }).WithTags("Updates");
    }
}

// O restart gracioso do processo, para o supervisor religar na versão nova. Isolado em uma classe
// para o applier ser testável sem derrubar o host do teste.
public class UpdateRestart
{
    private readonly IHostApplicationLifetime lifetime;

    public UpdateRestart(IHostApplicationLifetime lifetime) => this.lifetime = lifetime;

    // Restart solicitado e controlado (atualização, provisionamento): o supervisor sobe o
    // processo de novo, ao contrário da parada por manutenção.
    public virtual bool Supervised => Supervision.IsSupervised;

    public virtual void Request()
    {
        // The flag is set before the stop, so the supervisor can tell this shutdown apart from a
        // maintenance stop.
        Supervision.RestartRequested = true;
        // Dá tempo de a resposta HTTP chegar antes de o host descer.
        _ = Task.Delay(TimeSpan.FromSeconds(1))
            .ContinueWith(_ => lifetime.StopApplication(), TaskScheduler.Default);
    }
}

public sealed class UpdateService
{
    // A atualização contínua só baixa pacotes do mesmo sistema (win-x64, linux-x64...): a RID é
    // do host, nunca pedido ao cliente, para um pacote não mandar o servidor para outro sistema.
    public static string Rid => System.Runtime.InteropServices.RuntimeInformation.RuntimeIdentifier;

    private Hosting.ServerPaths paths;
    private ReleaseTrust trust;
    private Modules.Backup.BackupService backups;
    private UpdateRestart restart;
    private Microsoft.Extensions.Options.IOptions<Hosting.SolretorOptions> options;
    private TimeProvider time;
    private Microsoft.Extensions.Logging.ILogger<UpdateService> log;
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly UpdateStateStore store;

    public UpdateService(
        Hosting.ServerPaths paths,
        ReleaseTrust trust,
        Modules.Backup.BackupService backups,
        UpdateRestart restart,
        Microsoft.Extensions.Options.IOptions<Hosting.SolretorOptions> options,
        TimeProvider time,
        Microsoft.Extensions.Logging.ILogger<UpdateService> log)
    {
        this.paths = paths;
        this.trust = trust;
        this.backups = backups;
        this.restart = restart;
        this.options = options;
        this.time = time;
        this.log = log;
        store = new UpdateStateStore(this.paths.DataDirectory);
    }

    public string StagingDirectory => store.Directory;

    public bool IsStaged(string version) => Staged().Any(d => Path.GetFileName(d) == version);

    public Contracts.UpdateStatusResponse Status()
    {
        var state = store.Load();
        return new Contracts.UpdateStatusResponse(
            Modules.Licensing.LicenseService.ServerVersion,
            Rid,
            restart.Supervised,
            Staged().Select(Describe).ToList(),
            state.Pending?.Target.Directory is { } pendingDir ? Describe(pendingDir) : null,
            state.LastResult is { } last
                ? new UpdateResultResponse(last.At, last.Version, last.Succeeded, last.Message)
                : null,
            Desktop());
    }

    // Recebe o pacote (zip ou tar.gz), exige assinatura + manifesto + hashes, recusa regressão e
    // mismatch de Postgres e desarquiva na pasta de staging, por versão. Depois poda as versões antigas.
    public async Task<StagedUpdateResponse> StageAsync(Stream package, CancellationToken ct)
    {
        // The same gate as ApplyAsync, so a package is never staged or pruned while a pending swap
        // is being recorded.
        await gate.WaitAsync(ct);
        // The dot prefix keeps the half-received folder out of Staged(), which skips names
        // starting with '.', so a concurrent Status never lists it.
        var work = Path.Combine(store.Directory, $".recebendo-{Guid.NewGuid():N}");
        var file = work + ".pacote";
        try
        {
            Directory.CreateDirectory(work);
            await using (var output = File.Create(file))
                await package.CopyToAsync(output, ct);

            await ExtractAsync(file, work, ct);
            var root = FindRoot(work);

            var manifestBytes = await File.ReadAllBytesAsync(Path.Combine(root, "manifest.json"), ct);
            var signatureBytes = await File.ReadAllBytesAsync(Path.Combine(root, "manifest.sig"), ct);

            // Mesma porta que o instalador usa para aceitar a licença assinada: agora é o dono do
            // contrato que decide se o pacote pode entrar no servidor.
            var manifest = ReleaseManifests.Verify(manifestBytes, signatureBytes, trust.Keys);
            ReleaseManifests.CheckFiles(manifest, root);
            Check(manifest, root);

            var destination = Path.Combine(store.Directory, manifest.Version);
            // When the same version is received again, the older copy is replaced instead of
            // failing the move.
            if (Directory.Exists(destination))
                Directory.Delete(destination, recursive: true);
            // Moving root out of work is what publishes the version. Everything before this point
            // only touches the temporary folder, so a refused package leaves the existing staged
            // versions unchanged.
            Directory.Move(root, destination);

            log.LogInformation("Update {Version} ({Rid}) received and verified: {Files} files",
                manifest.Version, manifest.Rid, manifest.Files.Count);

            Prune();
            return Describe(destination);
        }
        catch (ReleaseVerificationException exception)
        {
            log.LogWarning("Update package refused: {Reason}", exception.Message);
            throw new BusinessRuleException("update_package_invalid", exception.Message);
        }
        catch (Exception exception) when (exception is InvalidDataException or EndOfStreamException or FormatException)
        {
            throw new BusinessRuleException("update_package_invalid", $"O arquivo não é um pacote do Solretor: {exception.Message}");
        }
        finally
        {
            // This runs on success as well. After a good package, root was moved to its version
            // folder, so work is usually empty or leftover; when root was a single child of work,
            // the work folder remains and is deleted here.
            File.Delete(file);
            if (Directory.Exists(work))
                Directory.Delete(work, recursive: true);
            gate.Release();
        }
    }

    // Aplica uma versão já recebida: faz backup do banco primeiro (sem backup, sem troca), registra
    // a troca pendente e pede o restart para o supervisor subir na versão nova.
    public async Task<StagedUpdateResponse> ApplyAsync(string version, CancellationToken ct, bool restartNow = true)
    {
        // When restartNow is false, the caller handles the restart itself, so supervision is not
        // required in that case.
        if (restartNow && !restart.Supervised)
            // Sem supervisor nada religaria na versão nova: melhor recusar aqui.
            throw new ConflictException(
                "update_not_supervised",
                "Este servidor não roda sob o supervisor do Solretor: atualize reinstalando o pacote (ou a imagem, no servidor hospedado).");

        // The version is looked up among the staged folders before the gate is taken, so a route
        // value that matches no folder name is rejected and never becomes a path.
        var directory = Staged().FirstOrDefault(d => Path.GetFileName(d) == version)
            ?? throw new NotFoundException("update_not_staged", $"A versão {version} não foi recebida neste servidor.");

        await gate.WaitAsync(ct);
        try
        {
            var state = store.Load();
            // Only one swap can be pending at a time. A second apply is refused until the
            // supervisor clears the pending state.
            if (state.Pending is not null)
                throw new ConflictException("update_pending", "Já há uma atualização em andamento.");

            var backup = await backups.RunAsync("antes-atualizacao", ct);
            // When the backup reports an error or gives no file, no pending state is saved, so a
            // failed backup never leads to a restart.
            if (backup.Error is not null || backup.FileName is null)
                throw new BusinessRuleException("update_backup_failed", $"O backup de antes da atualização falhou: {backup.Error}");

            // On the first update there is no recorded Current, so the running version with no
            // directory is what the pending record will fall back to.
            var included = state.Current ?? new InstalledVersion(Modules.Licensing.LicenseService.ServerVersion, null);
            store.Save(state with
            {
                Pending = new PendingUpdate(
                    new InstalledVersion(version, directory),
                    included,
                    Path.Combine(paths.BackupDirectory, backup.FileName),
                    time.GetUtcNow(),
                    Attempts: 0),
            });

            if (restartNow)
            {
                log.LogWarning("Update to {Version} requested; stopping for the supervisor to start it", version);
                // The pending state is saved before the restart is requested, so the supervisor
                // finds it when the process goes down.
                restart.Request();
            }

            return Describe(directory);
        }
        finally
        {
            gate.Release();
        }
    }

    // O cliente desktop que o instalador pôs ao lado do servidor, se a assinatura do manifesto dele
    // (a chave pública empacotada: a mesma confiança que aceita atualizações do servidor) confere.
    // A resolução lê o manifesto da pasta da instalação uma vez e vale enquanto o processo rodar.
    private bool desktopResolved;
    private Contracts.DesktopReleaseResponse? desktop;

    public Contracts.DesktopReleaseResponse? Desktop()
    {
        // The flag and field are not synchronised. Concurrent first calls may each resolve the
        // manifest, but the result is the same, and a null result is cached as well.
        if (desktopResolved)
            return desktop;
        desktop = ResolveDesktop(RunningRoot);
        desktopResolved = true;
        return desktop;
    }

    // O executável do desktop verificado, entregue ao cliente (que confere o hash do manifesto
    // assinado ao receber).
    public string? DesktopFile()
    {
        var desktop = Desktop();
        return desktop is null ? null : Path.Combine(RunningRoot, desktop.Path);
    }

    internal Contracts.DesktopReleaseResponse? ResolveDesktop(string root)
    {
        var manifestFile = Path.Combine(root, "manifest.json");
        var signatureFile = Path.Combine(root, "manifest.sig");
        if (!File.Exists(manifestFile) || !File.Exists(signatureFile))
            return null;
        try
        {
            var manifestBytes = File.ReadAllBytes(manifestFile);
            var signatureBytes = File.ReadAllBytes(signatureFile);
            var manifest = ReleaseManifests.Verify(manifestBytes, signatureBytes, trust.Keys);
            // Only the two desktop paths under caixa/ are offered, and the file must exist on
            // disk. A verification failure means null rather than an error.
            var entry = manifest.Files.FirstOrDefault(f => f.Path is "caixa/Solretor.Desktop" or "caixa/Solretor.Desktop.exe");
            return entry is null || !File.Exists(Path.Combine(root, entry.Path))
                ? null
                : new Contracts.DesktopReleaseResponse(
                    manifest.Version, manifest.Rid, entry.Path, entry.Sha256, entry.Size,
                    Convert.ToBase64String(manifestBytes), Convert.ToBase64String(signatureBytes));
        }
        catch (ReleaseVerificationException exception)
        {
            log.LogWarning("Desktop build next to the server not offered: {Reason}", exception.Message);
            return null;
        }
    }

    private void Check(ReleaseManifest manifest, string root)
    {
        if (!string.Equals(manifest.Rid, Rid, StringComparison.Ordinal))
            throw new ReleaseVerificationException($"O pacote é para {manifest.Rid}; este servidor roda em {Rid}.");

        // The comparison is against the running version, not the newest staged one, so a version
        // equal to or below the one in use is always refused. Two newer versions can both be
        // staged.
        if (ReleaseVersions.Compare(manifest.Version, Modules.Licensing.LicenseService.ServerVersion) <= 0)
            throw new ReleaseVerificationException($"A versão {manifest.Version} não é mais nova que a em uso ({Modules.Licensing.LicenseService.ServerVersion}).");

        // O pacote tem que ser o da "área de instalação" (caixa/) do supervisor, com o launcher da
        // RID na raiz: sem Solretor.Api é pacote errado, e aplicar ele travaria o servidor em
        // falha logo a seguir.
        if (!File.Exists(Supervision.Executable(root)))
            throw new ReleaseVerificationException("O pacote não traz o servidor.");

        // Dado do PostgreSQL embutido é do cluster atual: troca de versão maior exigiria migração
        // assistida, e não pode acontecer no escuro durante uma atualização comum.
        var database = options.Value.EmbeddedDatabase;
        // PG_VERSION holds the major version of the existing cluster and is compared as trimmed
        // text against the manifest's number in invariant culture.
        var dataDirectory = Path.Combine(database.DataDirectory ?? Path.Combine(paths.DataDirectory, "pgsql"), "data", "PG_VERSION");
        // The check only runs when the embedded database is on, the manifest declares a major
        // version and the cluster already exists. A fresh install with no PG_VERSION accepts any
        // major.
        if (database.Enabled && manifest.PostgresMajor is { } major && File.Exists(dataDirectory))
        {
            var current = File.ReadAllText(dataDirectory).Trim();
            if (current != major.ToString(System.Globalization.CultureInfo.InvariantCulture))
                throw new ReleaseVerificationException($"O pacote traz o PostgreSQL {major}, e o banco deste servidor é do {current}: essa troca exige migração assistida.");
        }
    }

    private IEnumerable<string> Staged()
    {
        if (!Directory.Exists(store.Directory))
            return [];
        return Directory.EnumerateDirectories(store.Directory)
            .Where(d => !Path.GetFileName(d).StartsWith('.') && File.Exists(Path.Combine(d, "manifest.json")))
            .OrderByDescending(d => Path.GetFileName(d), Comparer<string>.Create(ReleaseVersions.Compare));
    }

    private static StagedUpdateResponse Describe(string directory)
    {
        var info = new DirectoryInfo(directory);
        return new StagedUpdateResponse(
            info.Name,
            new DateTimeOffset(info.CreationTimeUtc, TimeSpan.Zero),
            info.EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length));
    }

    private void Prune()
    {
        var state = store.Load();
        // These folders are never pruned, even when they fall outside KeepVersions. Paths are
        // compared in full form so that relative and absolute spellings match.
        var keep = new HashSet<string>(
            new[] { state.Current?.Directory, state.Previous?.Directory, state.Pending?.Target.Directory }
                .Where(d => d is not null)
                .Select(d => Path.GetFullPath(d!)),
            StringComparer.Ordinal);

        // Staged() is ordered newest first, so Skip keeps the KeepVersions newest versions and
        // deletes only older folders that are not referenced in the state.
        foreach (var directory in Staged().Skip(options.Value.Updates.KeepVersions).Where(d => !keep.Contains(Path.GetFullPath(d))))
            Directory.Delete(directory, recursive: true);
    }

    private static string FindRoot(string work)
    {
        if (File.Exists(Path.Combine(work, "manifest.json")))
            return work;

        // Um diretório extra de topo (pasta do gerador de pacotes) também serve.
        var children = Directory.GetDirectories(work);
        // Only a single wrapping folder is accepted. Two or more top-level entries without a root
        // manifest reject the package.
        if (children.Length == 1 && File.Exists(Path.Combine(children[0], "manifest.json")))
            return children[0];

        throw new ReleaseVerificationException("O pacote não tem manifesto assinado: não é um pacote de atualização do Solretor.");
    }

    private static async Task ExtractAsync(string file, string target, CancellationToken ct)
    {
        // .zip começa com PK; tar.gz, com 1F 8B.
        var magic = new byte[2];
        await using (var probe = File.OpenRead(file))
            await probe.ReadExactlyAsync(magic, ct);

        // Zip archives are handed to ZipFile.ExtractToDirectory, which refuses entries that
        // resolve outside the target, so the manual containment checks below apply only to the tar
        // path.
        if (magic is [0x50, 0x4B])
        {
            ZipFile.ExtractToDirectory(file, target);
            return;
        }

        if (magic is not [0x1F, 0x8B])
            throw new InvalidDataException("formato desconhecido (esperado .zip ou .tar.gz)");

        // tar como TarFile.ExtractToDirectory: nada escapa da pasta de destino. Link simbólico
        // só é criado já contido (alvo dentro da mesma pasta), depois que os arquivos foram
        // escritos, para nunca permitir escrita através de um link.
        var root = Path.GetFullPath(target) + Path.DirectorySeparatorChar;
        var links = new List<(string Path, string Target)>();
        await using var input = File.OpenRead(file);
        await using var gzip = new GZipStream(input, CompressionMode.Decompress);
        await using var reader = new System.Formats.Tar.TarReader(gzip);
        System.Formats.Tar.TarEntry? entry;
        // copyData false reads entry data straight from the gzip stream, so each file must be
        // extracted before the next GetNextEntryAsync call.
        while ((entry = await reader.GetNextEntryAsync(copyData: false, ct)) is not null)
        {
            var destination = Path.GetFullPath(Path.Combine(target, entry.Name));
            // An entry must land under root (target plus separator); the second test admits an
            // entry that resolves to the target itself, such as "./". Because root ends in a
            // separator, a sibling folder like "target-x" does not pass the prefix test.
            if (!destination.StartsWith(root, StringComparison.Ordinal) && destination + Path.DirectorySeparatorChar != root)
                throw new ReleaseVerificationException($"Entrada fora da pasta do pacote: {entry.Name}.");

            switch (entry.EntryType)
            {
                case System.Formats.Tar.TarEntryType.Directory:
                    Directory.CreateDirectory(destination);
                    break;
                case System.Formats.Tar.TarEntryType.RegularFile or System.Formats.Tar.TarEntryType.V7RegularFile:
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    await entry.ExtractToFileAsync(destination, overwrite: false, ct);
                    break;
                // A link target is only accepted when it is a bare name with no separator and is
                // neither "." nor "..", so it can only point to a sibling in the same folder. Any
                // other link, hard links and device entries fall to the default branch and reject
                // the whole package.
                case System.Formats.Tar.TarEntryType.SymbolicLink when entry.LinkName.IndexOfAny(['/', '\\']) < 0
                    && entry.LinkName is not ".." and not ".":
                    links.Add((destination, entry.LinkName));
                    break;
                default:
                    throw new ReleaseVerificationException($"Entrada não permitida no pacote: {entry.Name} ({entry.EntryType}).");
            }
        }

        // Links are created only after every regular file is written, so no extracted file is ever
        // written through a link. ExtractToFileAsync with overwrite false also fails if a name
        // repeats.
        foreach (var (path, linkTarget) in links)
            File.CreateSymbolicLink(path, linkTarget);

        // A link whose sibling target never arrived is dangling, and File.Exists follows the link,
        // so it returns false here and the package is refused.
        if (links.FirstOrDefault(l => !File.Exists(l.Path)) is { Path: { } missing })
            throw new ReleaseVerificationException($"Link para um arquivo ausente: {Path.GetFileName(missing)}.");
    }

    /// <summary>
    /// The trailing separator is trimmed first, so GetDirectoryName returns the parent of the
    /// application folder and not the application folder itself.
    /// </summary>
    public static string RunningRoot { get; } = Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))!;
}
