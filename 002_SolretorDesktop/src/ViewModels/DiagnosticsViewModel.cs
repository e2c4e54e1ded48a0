/*
 * Builds the register's diagnostics page by gathering live terminal state, the server's info, its
 * full diagnostics report and its update status, then flattening them into titled sections of
 * label/value rows, each with a warning flag. RefreshAsync fetches the data into _server,
 * _diagnostics, _updates and _diagnosticsError, and Rebuild regenerates Sections from those cached
 * fields plus the current service state. Most commands that act on the server (backup, restore
 * check, print retry, update receive/check, recovery key) then refetch the affected part and call
 * Rebuild again. Permission checks on the user context gate the printing, update, recovery-key and
 * support-bundle commands, and BuildReport serialises the same cached state for the clipboard.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solretor.Contracts;
using Solretor.Desktop.Services;

namespace Solretor.Desktop.ViewModels;

/// <summary>
/// Everything a staff member needs to judge the terminal and its server: connection, latency,
/// clock, backups, printing, licence, storage and updates.
/// </summary>
public sealed partial class DiagnosticsViewModel : ViewModelBase, IPageViewModel
{
    /// <summary>
    /// File picker filter used only by ReceiveUpdateAsync; it accepts zip and gzip/tar.gz packages.
    /// </summary>
    private static readonly FileTypeFilter Packages = new(
        "Pacote do Solretor",
        ["*.zip", "*.tar.gz", "*.gz"]);

    private readonly AppServices _services;
    private readonly UserContext _context;
    /// <summary>
    /// Server info fetched from the base address; Rebuild and BuildReport use it only when the
    /// diagnostics report has no Server block of its own.
    /// </summary>
    private ServerInfoResponse _server;
    /// <summary>
    /// Null before the first successful load and whenever the server refuses the report; Rebuild
    /// then stops after the update section.
    /// </summary>
    private DiagnosticsResponse _diagnostics;
    /// <summary>
    /// Null when the update status call failed, which simply omits the update section.
    /// </summary>
    private UpdateStatusResponse _updates;
    /// <summary>
    /// Message from the API error body when the report was refused; cleared at the start of every
    /// refresh and also written into the copied report.
    /// </summary>
    private string _diagnosticsError;

    /// <summary>
    /// Lets the owner react to the scanner toggle; it is called from OnBarcodeScannerChanged.
    /// </summary>
    private readonly Action<bool> _onBarcodeScannerChanged;

    public DiagnosticsViewModel(AppServices services, UserContext context, bool barcodeScanner = false, Action<bool> onBarcodeScannerChanged = null)
    {
        _services = services;
        _context = context;
        _onBarcodeScannerChanged = onBarcodeScannerChanged;
        // The callback is stored first because, with barcodeScanner true, this assignment changes
        // the property from its default false, so the generated setter runs
        // OnBarcodeScannerChanged, invoking the callback and setting the info message; with false
        // nothing fires.
        BarcodeScanner = barcodeScanner;
    }

    /// <summary>
    /// Cleared and refilled as a whole by Rebuild; rows are never patched in place.
    /// </summary>
    public ObservableCollection<FieldSection> Sections { get; } = [];

    /// <summary>Whether a barcode reader is in use on this register.</summary>
    [ObservableProperty]
    public partial bool BarcodeScanner { get; set; }

    /// <summary>
    /// Confirmation line for the copy and support-bundle commands, kept apart from InfoMessage.
    /// </summary>
    [ObservableProperty]
    public partial string CopiedText { get; set; }

    public string Title => "Diagnóstico";

    public Task LoadAsync() => RefreshAsync();

    [RelayCommand]
    private async Task RefreshAsync()
    {
        await RunAsync(async () =>
        {
            _diagnosticsError = null;
            // The ping runs first so the connection and latency rows in ClientSection reflect this
            // refresh, not an older one.
            await _services.Connectivity.PingNowAsync();
            if (_services.Api.BaseAddress is { } address)
            {
                // Skipped when no server address is configured, leaving any earlier _server value
                // in place.
                _server = await _services.Api.GetServerInfoAsync(address);
            }

            // The full report may be refused; everything above still shows.
            try
            {
                // Only ApiException is caught here; any other failure leaves the delegate before
                // Rebuild and is handled by RunAsync.
                _diagnostics = await _services.Api.GetDiagnosticsAsync();
            }
            catch (ApiException exception)
            {
                _diagnostics = null;
                _diagnosticsError = exception.Body.Message;
            }
            try
            {
                // A failed update status is dropped silently; the page just has no update section.
                _updates = await _services.Api.GetUpdatesAsync();
            }
            catch (ApiException)
            {
                _updates = null;
            }
            Rebuild();
            // The reason the full report is missing shows as one line.
            if (_diagnosticsError is not null)
            {
                // Set after Rebuild so the refusal reason stays visible as the page's error line.
                ErrorMessage = _diagnosticsError;
            }
        });
        // A failed first load still shows what the terminal already knows.
        if (Sections.Count == 0)
        {
            // Rebuild always adds at least the client and connection sections, so an empty
            // collection means no rebuild has happened yet; this builds the page from whatever is
            // cached and live.
            Rebuild();
        }
    }

    /// <summary>
    /// Section order is fixed: this register, server, connection, updates, then the report-based
    /// sections, which appear only when the full report loaded.
    /// </summary>
    internal void Rebuild()
    {
        // CanApplyUpdate and ApplyUpdateText are computed from _updates, which raises no change
        // notification of its own, so every rebuild announces them.
        OnPropertyChanged(nameof(CanApplyUpdate));
        OnPropertyChanged(nameof(ApplyUpdateText));
        Sections.Clear();
        Sections.Add(ClientSection());
        // The server block inside the full report wins over the separately fetched server info.
        if ((_diagnostics?.Server ?? _server) is { } server)
        {
            FieldItem[] serverItems =
            [
                new("Produto", server.Product, IsWarning: false),
                new("Versão", $"{server.ServerVersion} (API {server.ApiVersion})", IsWarning: false),
                new("Modo", Labels.Mode(server.Mode), IsWarning: false),
                new("Instalação", $"{server.InstallationName ?? "(sem nome)"} — {server.InstallationId}", IsWarning: false),
                new("Hora do servidor", Labels.DateTime(server.ServerTime), IsWarning: false),
                new("Versão mínima do caixa", server.MinDesktopVersion, IsWarning: false),
            ];
            Sections.Add(new FieldSection("Servidor", serverItems));
        }
        Sections.Add(ConnectionSection());
        if (_updates is { } updates)
        {
            List<FieldItem> updateItems = [
                new("Versão do servidor", updates.RunningVersion, IsWarning: false),
                new("Plataforma", updates.Rid, IsWarning: false),
                new("Supervisor", updates.Supervised ? "Sim (atualiza e volta sozinho se falhar)" : "Não: atualize reinstalando o pacote", IsWarning: !updates.Supervised),
            ];
            // The ternary yields zero or one row; staged versions are joined in list order, for
            // example "1.4.0, 1.5.0".
            updateItems.AddRange(updates.Staged.Count > 0
                ? [new FieldItem("Recebidas", string.Join(", ", updates.Staged.Select(u => u.Version)), false)]
                : []);
            // An update still in progress is always flagged as a warning.
            updateItems.AddRange(updates.Pending is { } pending ? [new FieldItem("Em andamento", pending.Version, true)] : []);
            // The last update result is a warning only when it did not succeed.
            updateItems.AddRange(updates.LastResult is { } last
                ? [new FieldItem("Última atualização", $"{Labels.DateTime(last.At)}: {last.Message}", !last.Succeeded)]
                : []);
            updateItems.Add(new FieldItem("Caixa no servidor", updates.Desktop?.Version ?? "nenhum (atualize os caixas pelo pacote)", false));
            // OnlineItems adds one or two rows describing the automatic portal check.
            updateItems.AddRange(OnlineItems(updates.Online));
            Sections.Add(new FieldSection("Atualização", updateItems));
        }
        // Everything below needs the full report; when it was refused the reason is already in
        // _diagnosticsError.
        if (_diagnostics is not { } diagnostics)
        {
            return;
        }
        // Unreachable database flags the first row; the error row is appended only when the server
        // reported one.
        Sections.Add(new FieldSection("Banco de dados",
        [
            new FieldItem("Acessível", Labels.YesNo(diagnostics.Database.Reachable), !diagnostics.Database.Reachable),
            new FieldItem("Versão do PostgreSQL", diagnostics.Database.ServerVersion ?? "—", IsWarning: false),
            new FieldItem("Versão do esquema", $"{diagnostics.Database.SchemaVersion ?? "—"} ({diagnostics.Database.AppliedMigrations} migrações)", IsWarning: false),
            new FieldItem("Tamanho", Labels.Bytes(diagnostics.Database.SizeBytes), IsWarning: false),
            .. (diagnostics.Database.Error is not null ? new FieldItem[] { new("Erro", diagnostics.Database.Error, true) } : Array.Empty<FieldItem>()),
        ]));
        // Warnings start above 100 pending outbox events and above 60 seconds for the oldest one;
        // 100 events does not warn, 101 does, and a null age shows a dash and no warning because
        // the pattern "is > 60" fails on null.
        Sections.Add(new FieldSection("Tempo real e outbox",
        [
            new FieldItem("Terminais conectados ao tempo real", $"{diagnostics.Realtime.Subscribers}", IsWarning: false),
            new FieldItem("Eventos pendentes no outbox", $"{diagnostics.Realtime.OutboxPending}",
                diagnostics.Realtime.OutboxPending > 100),
            new FieldItem("Pendente mais antigo",
                diagnostics.Realtime.OldestPendingSeconds is { } seconds ? $"{seconds:0} s" : "—",
                diagnostics.Realtime.OldestPendingSeconds is > 60),
            new FieldItem("Último envio", Labels.DateTime(diagnostics.Realtime.LastRelayAt), IsWarning: false),
            new FieldItem("Tempo real neste caixa", RealtimeText(), IsWarning: false),
        ]));
        // The stalled-queue row comes from StalledItems, and the agents row appears only when at
        // least one agent is known, warning when any is out of contact.
        Sections.Add(new FieldSection("Impressão",
        [
            new FieldItem("Trabalhos pendentes", diagnostics.Printing.Pending.ToString(), IsWarning: false),
            .. StalledItems(diagnostics.Printing),
            new FieldItem("Trabalhos com falha", diagnostics.Printing.Failed.ToString(), diagnostics.Printing.Failed > 0),
            .. (diagnostics.Printing.AgentsOnline + diagnostics.Printing.AgentsOffline > 0
                ? new FieldItem[] { new("Agentes de impressão", $"{diagnostics.Printing.AgentsOnline} conectado(s), {diagnostics.Printing.AgentsOffline} sem contato", diagnostics.Printing.AgentsOffline > 0) }
                : Array.Empty<FieldItem>()),
        ]));
        // Any licence state other than the exact string "VALID" is flagged.
        Sections.Add(new FieldSection("Licença",
        [
            new FieldItem("Situação", Labels.LicenseState(diagnostics.License.State), diagnostics.License.State is not "VALID"),
            new FieldItem("Mensagem", diagnostics.License.Message, IsWarning: false),
            new FieldItem("Pode iniciar novos atendimentos", Labels.YesNo(diagnostics.License.CanStartNewWork), !diagnostics.License.CanStartNewWork),
            new FieldItem("Vence em", Labels.DateTime(diagnostics.License.ExpiresAt), IsWarning: false),
        ]));
        // The skew row compares server time with this machine's clock through ClockSkewText.
        Sections.Add(new FieldSection("Relógio",
        [
            new FieldItem("Hora do servidor", Labels.DateTime(diagnostics.Clock.ServerTime), IsWarning: false),
            new FieldItem("Maior hora já vista", Labels.DateTime(diagnostics.Clock.HighWaterMark), IsWarning: false),
            new FieldItem("Relógio voltou no tempo", Labels.YesNo(diagnostics.Clock.RollbackDetected), diagnostics.Clock.RollbackDetected),
            new FieldItem("Diferença para este caixa", ClockSkewText(diagnostics.Clock.ServerTime), IsWarning: false),
        ]));
        if (diagnostics.Backup is { } backup)
        {
            // No good backup at all, or none in the last 36 hours, is a warning.
            var lastRun = backup.Runs.FirstOrDefault();
            // Overdue when there is no successful backup at all or the last one is older than 36
            // hours; a success 40 hours ago gives age 40 h > 36 h, so the row warns.
            var overdue = backup.LastSuccessAt is not { } good
                || (DateTimeOffset.Now - good) is var age && age > TimeSpan.FromHours(36);
            // Disabled automatic backup and a missing external copy path are both warnings; the
            // first entry of Runs adds a row only when it carries an error.
            Sections.Add(new FieldSection("Backup",
            [
                new FieldItem("Backup automático", backup.Enabled ? "Ligado (diário e ao fechar o caixa)" : "Desligado", !backup.Enabled),
                new FieldItem("Último backup bom", Labels.DateTime(backup.LastSuccessAt), overdue),
                new FieldItem("Cópias guardadas", backup.Files.Count.ToString(), IsWarning: false),
                new FieldItem("Pasta", backup.Directory, IsWarning: false),
                new FieldItem("Cópia externa", backup.CopyTo ?? "não configurada", backup.CopyTo is null),
                .. (lastRun?.Error is not null ? new FieldItem[] { new("Última tentativa", lastRun.Error, true) } : Array.Empty<FieldItem>()),
                .. RemoteItems(backup.Remote),
                .. CheckItems(backup.LastCheck),
            ]));
        }
        // Encryption details are optional in the report; without them the section is left out.
        if (diagnostics.Security is { } security)
        {
            Sections.Add(new FieldSection("Criptografia",
            [
                new FieldItem("Disco dos dados", Labels.DiskEncryption(security.DiskEncryption), security.DiskEncryption is not "ENCRYPTED"),
                new FieldItem("Detalhe", security.DiskEncryptionDetail, IsWarning: false),
                new FieldItem("Dados sensíveis e backups", "Cifrados (AES-256)", IsWarning: false),
                new FieldItem("Chave de recuperação", security.HasRecoveryKey ? "Emitida" : "Não emitida: backups só abrem neste servidor", !security.HasRecoveryKey),
            ]));
        }
        // Free space below 1L << 30 bytes (1 GiB, 1,073,741,824 bytes) is flagged.
        Sections.Add(new FieldSection("Armazenamento",
        [
            new FieldItem("Pasta de dados", diagnostics.Storage.DataDirectory, IsWarning: false),
            new FieldItem("Espaço livre", Labels.Bytes(diagnostics.Storage.FreeBytes), diagnostics.Storage.FreeBytes is < 1L << 30),
            new FieldItem("Pasta de logs", diagnostics.Storage.LogDirectory, IsWarning: false),
        ]));
        // Uptime arrives in seconds and is converted to a TimeSpan for display.
        Sections.Add(new FieldSection("Operação",
        [
            new FieldItem("Servidor ligado há", Labels.Duration(TimeSpan.FromSeconds(diagnostics.UptimeSeconds)), IsWarning: false),
            new FieldItem("Terminais ativos", $"{diagnostics.ActiveTerminals}", IsWarning: false),
            new FieldItem("Internet do servidor (informativo)", Labels.InternetStatus(diagnostics.InternetStatus), IsWarning: false),
            new FieldItem("Internet verificada em", Labels.DateTime(diagnostics.InternetCheckedAt), IsWarning: false),
        ]));
    }

    /// <summary>
    /// Built from live service state on every rebuild, so it shows even when every server call
    /// failed.
    /// </summary>
    private FieldSection ClientSection()
    {
        // Connectivity states other than reachable and unreachable read as still checking; latency
        // is truncated to whole milliseconds, so 12.8 ms shows as 12 ms.
        return new FieldSection(
            "Este caixa",
            [
                new FieldItem("Versão do aplicativo", _services.Client.AppVersion, IsWarning: false),
                new FieldItem("Computador", _services.Client.MachineName, IsWarning: false),
                new FieldItem("Identificador do terminal", _services.Client.ClientId.ToString(), IsWarning: false),
                new FieldItem("Arquivo de configuração", _services.Client.SettingsPath, IsWarning: false),
                new FieldItem("Endereço do servidor", _services.Api.BaseAddress is { } address ? ServerAddress.Display(address) : "—", IsWarning: false),
                new FieldItem("Conexão com o servidor", _services.Connectivity.State switch
                {
                    ServerReachability.Reachable => "Conectado",
                    ServerReachability.Unreachable => "Sem conexão",
                    _ => "Verificando",
                }, _services.Connectivity.State is ServerReachability.Unreachable),
                new FieldItem("Latência do último ping", _services.Connectivity.LastLatency is { } latency
                    ? $"{(int)latency.TotalMilliseconds} ms ({Labels.Time(_services.Connectivity.LastPingAt)})"
                    : "—", IsWarning: false),
                new FieldItem("Usuário", $"{_context.Me.DisplayName} · {_context.Unit.Name}", IsWarning: false),
            ]);
    }

    /// <summary>
    /// Connecting and reconnecting both read as reconnecting; any other state reads as off.
    /// </summary>
    private string RealtimeText() => _services.Realtime.State switch
    {
        RealtimeState.Connected => $"Ativo (último evento {Labels.Time(_services.Realtime.LastEventAt)})",
        RealtimeState.Connecting or RealtimeState.Reconnecting => "Reconectando",
        _ => "Desligado",
    };

    /// <summary>
    /// Positive skew means this machine is ahead of the server.
    /// </summary>
    private static string ClockSkewText(DateTimeOffset serverTime)
    {
        var skew = DateTimeOffset.Now - serverTime;
        // Under 5 seconds either way reads as synchronised; otherwise the seconds are truncated
        // toward zero, so a skew of -7.6 s shows as "-7 s" and 4.9 s counts as synchronised.
        return Math.Abs(skew.TotalSeconds) < 5 ? "Sincronizado" : $"{(int)skew.TotalSeconds} s";
    }

    /// <summary>
    /// Anonymous object serialised with the API's indented options; latency is null when no ping
    /// has completed, and the raw report and its refusal message are included as they stand.
    /// </summary>
    internal string BuildReport()
    {
        var report = new
        {
            generatedAt = DateTimeOffset.Now,
            client = new
            {
                appVersion = _services.Client.AppVersion,
                machine = _services.Client.MachineName,
                clientId = _services.Client.ClientId,
                settingsPath = _services.Client.SettingsPath,
                server = _services.Api.BaseAddress?.ToString(),
                connection = _services.Connectivity.State.ToString(),
                latencyMilliseconds = _services.Connectivity.LastLatency?.TotalMilliseconds,
                realtime = _services.Realtime.State.ToString(),
                session = _context.Me.DisplayName,
                unit = _context.Unit.Name,
            },
            server = _diagnostics?.Server ?? _server,
            diagnostics = _diagnostics,
            diagnosticsError = _diagnosticsError,
        };
        return JsonSerializer.Serialize(report, ApiJson.Indented);
    }

    /// <summary>
    /// A null or unconfigured remote target yields a single warning row.
    /// </summary>
    private static FieldItem[] RemoteItems(RemoteBackupStatus remote)
    {
        if (remote is not { Configured: true })
        {
            return [new FieldItem("Cópia fora da máquina", "não configurada", IsWarning: true)];
        }
        // Stale when nothing was ever uploaded or the last upload is over two days old; an upload
        // 50 hours ago is stale.
        var stale = remote.LastUploadAt is not { } sent || (DateTimeOffset.Now - sent) > TimeSpan.FromDays(2);
        // The pending-copies row inherits the stale flag, so copies waiting shortly after a recent
        // upload are not flagged.
        return
        [
            new FieldItem("Cópia fora da máquina", remote.Destination ?? "", IsWarning: false),
            new FieldItem("Último envio", Labels.DateTime(remote.LastUploadAt), stale),
            .. (remote.Pending is > 0 ? new FieldItem[] { new("Aguardando envio", $"{remote.Pending} cópia(s)", stale) } : Array.Empty<FieldItem>()),
            .. (remote.LastError is not null ? new FieldItem[] { new("Falha no envio", remote.LastError, IsWarning: true) } : Array.Empty<FieldItem>()),
        ];
    }

    /// <summary>
    /// A backup nobody has restored is a file, not a backup; a proof older than 40 days
    /// shows as a warning.
    /// </summary>
    private static FieldItem[] CheckItems(BackupCheckResponse check)
    {
        // Never having run a restore test is shown but not flagged.
        if (check is null)
        {
            return [new FieldItem("Teste de restauração", "ainda não feito", IsWarning: false)];
        }
        // Computed for every check but used only on the success path; a failed test is always a
        // warning regardless of age.
        var stale = DateTimeOffset.Now - check.CheckedAt > TimeSpan.FromDays(40);
        if (!check.Succeeded)
        {
            return [new FieldItem("Teste de restauração", $"FALHOU em {Labels.DateTime(check.CheckedAt)}: {check.Error}", IsWarning: true)];
        }
        return [new FieldItem("Teste de restauração", $"OK em {Labels.DateTime(check.CheckedAt)} ({check.RowCount} linhas, {check.Seconds} s)", stale)];
    }

    [RelayCommand]
    private Task CheckRestoreAsync() => RunAsync(async () =>
    {
        // The result is reported through InfoMessage or ErrorMessage, then the report is refetched
        // so the backup section's restore-test row shows the new check.
        var check = await _services.Api.CheckRestoreAsync();
        if (check.Succeeded)
        {
            InfoMessage = $"Teste de restauração OK: {check.FileName} voltou inteiro ({check.RowCount} linhas).";
        }
        else
        {
            ErrorMessage = $"O teste de restauração falhou: {check.Error}";
        }
        _diagnostics = await _services.Api.GetDiagnosticsAsync();
        Rebuild();
    });

    [RelayCommand]
    private Task BackupNowAsync() => RunAsync(async () =>
    {
        // A run that returns an error is reported as unfinished; the refetch afterwards updates
        // the backup rows either way.
        var run = await _services.Api.RunBackupAsync();
        if (run.Error is not null)
        {
            ErrorMessage = $"O backup não foi concluído: {run.Error}";
        }
        else
        {
            InfoMessage = $"Backup feito no servidor: {run.FileName}.";
        }
        _diagnostics = await _services.Api.GetDiagnosticsAsync();
        Rebuild();
    });

    [RelayCommand]
    private async Task CopyAsync()
    {
        // Runs outside RunAsync, and the report is built from cached state, so it reflects the
        // last refresh rather than fresh server calls.
        await _services.Clipboard.SetTextAsync(BuildReport());
        CopiedText = $"Diagnóstico copiado às {DateTime.Now:HH:mm:ss}. Cole no chamado de suporte.";
    }

    private FieldSection ConnectionSection()
    {
        // Null when no server address is set, which compares unequal to "https" and so counts as
        // unencrypted.
        var encrypted = _services.Api.BaseAddress?.Scheme == Uri.UriSchemeHttps;
        return new FieldSection(
            "Conexão com o servidor",
            [
                new FieldItem("Criptografia", encrypted ? "HTTPS" : "Sem criptografia (HTTP): configure a conexão segura na tela de conexão (F9)", !encrypted),
                .. (_services.Trust.Authority is { } authority
                    ? new FieldItem[] { new("Certificado fixado", string.Join(' ', Services.ServerTrust.Fingerprint(authority.RawData)[..32].Chunk(4).Select(c => new string(c))), IsWarning: false) }
                    : Array.Empty<FieldItem>()),
            ]);
    }

    private static FieldItem[] StalledItems(PrintingDiagnostics printing)
    {
        // Nothing is shown when no job is pending or the oldest one has waited under two minutes.
        if (printing.OldestPendingAt is not { } waiting || DateTimeOffset.Now - waiting < TimeSpan.FromMinutes(2))
        {
            return [];
        }
        // Minutes are truncated, so a job waiting 2 min 59 s reports "2 min".
        var minutes = (int)(DateTimeOffset.Now - waiting).TotalMinutes;
        return [new FieldItem(
            "Fila parada",
            $"há {minutes} min. Confira se a impressora está cadastrada, ligada e com papel, e se o agente dela está conectado.",
            IsWarning: true)];
    }

    /// <summary>Retrying failed prints needs the print management permission.</summary>
    public bool CanManagePrinting => _context.Can("print.manage");

    /// <summary>
    /// The generated command is disabled for users without the print.manage permission.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanManagePrinting))]
    private Task RetryFailedPrintsAsync() => RunAsync(async () =>
    {
        var result = await _services.Api.RetryFailedPrintsAsync();
        // Zero retried jobs gives a dedicated no-failures message instead of a count.
        InfoMessage = result.Retried == 0
            ? "Nenhuma impressão com falha."
            : $"{result.Retried} impressão(ões) enviada(s) de novo.";
        _diagnostics = await _services.Api.GetDiagnosticsAsync();
        Rebuild();
    });

    // --- Phone pairing: a QR code a second device scans to reach the server -----------------

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPhonePairing), nameof(PhonePairingQr), nameof(PhonePairingText))]
    public partial TlsInfoResponse PhonePairing { get; set; }

    /// <summary>
    /// True only when the pairing response carries at least one QR entry, so a null response or an
    /// empty list hides the pairing panel.
    /// </summary>
    public bool HasPhonePairing => PhonePairing?.PairingQr is { Count: > 0 };

    public IReadOnlyList<string> PhonePairingQr => PhonePairing?.PairingQr;

    /// <summary>
    /// Empty while no pairing is loaded; otherwise combines the pairing URL and the certificate
    /// short code.
    /// </summary>
    public string PhonePairingText =>
        PhonePairing is not { } pairing ? string.Empty
            : $"Aponte a câmera do celular ou abra {pairing.PairingUrl}. Código do certificado: {pairing.ShortCode}";

    /// <summary>
    /// The pairing address and the certificate fingerprint a second device needs: a shop paired
    /// on one register should be able to add the phone in minutes.
    /// </summary>
    [RelayCommand]
    private Task ShowPhonePairingAsync() => RunAsync(async () =>
    {
        // With no configured server address the command does nothing and shows no message.
        if (_services.Api.BaseAddress is not { } address)
        {
            return;
        }
        var info = await _services.Api.GetTlsInfoAsync(address);
        // A null or TLS-disabled response clears any pairing already shown before reporting that
        // no secure connection is offered.
        if (info is null || !info.Enabled)
        {
            PhonePairing = null;
            InfoMessage = "Este servidor não oferece conexão segura.";
            return;
        }
        PhonePairing = info;
    });

    /// <summary>"Consultou em …; publicada: …", or one line when the check could not run.</summary>
    private static FieldItem[] OnlineItems(UpdateCheckResponse online)
    {
        // Disabled or missing online checks read as off; enabled but never run reads as not yet
        // checked; neither case warns.
        if (online is not { Enabled: true } || online.CheckedAt is null)
        {
            return [new FieldItem("Busca automática", online is { Enabled: true } ? "ainda não consultou o portal" : "desligada (atualize pelo pacote)", IsWarning: false)];
        }
        // The error row is appended only when the last check failed.
        return
        [
            new FieldItem("Busca automática", $"consultou em {Labels.DateTime(online.CheckedAt)}; publicada: {online.LatestVersion ?? "—"}", IsWarning: false),
            .. online.Error is not null ? new FieldItem[] { new("Falha na busca", online.Error, IsWarning: true) } : Array.Empty<FieldItem>(),
        ];
    }

    [RelayCommand(CanExecute = nameof(CanManageUpdates))]
    private Task CheckForUpdateAsync() => RunAsync(async () =>
    {
        // The returned status replaces the cached one before the message is built, so
        // ApplicableVersion already reflects the new status.
        var status = await _services.Api.CheckForUpdateAsync();
        _updates = status;
        // A portal error takes priority over the version message.
        InfoMessage = status.Online?.Error
            ?? (ApplicableVersion is { } version ? $"Versão {version} pronta para instalar." : "Nenhuma versão nova publicada.");
        Rebuild();
    });

    /// <summary>Receiving and installing updates needs the system update permission.</summary>
    public bool CanManageUpdates => _context.Can("system.update");

    /// <summary>The version the button applies right now, or null when nothing applies.</summary>
    public string ApplicableVersion => _updates is { Supervised: true, Pending: null    } u
        ? u.Staged.Select(s => s.Version).FirstOrDefault(v => Licensing.ReleaseVersions.Compare(v, u.RunningVersion) > 0)
        : null;

    /// <summary>
    /// ApplicableVersion is non-null only when the server is supervised and nothing is pending; it
    /// picks the first staged version, in list order, that compares above the running one, so
    /// running 1.4.0 with staged [1.3.0, 1.5.0] gives 1.5.0.
    /// </summary>
    public bool CanApplyUpdate => CanManageUpdates && ApplicableVersion is not null;

    /// <summary>
    /// Falls back to a generic label when no staged version applies.
    /// </summary>
    public string ApplyUpdateText => ApplicableVersion is { } version ? "Instalar versão " + version : "Instalar versão recebida";

    /// <summary>
    /// Disabled without the system.update permission.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanManageUpdates))]
    private Task ReceiveUpdateAsync() => RunAsync(async () =>
    {
        // Returns null when the user cancels the picker, ending the command quietly.
        var package = await _services.Files.OpenBinaryFileAsync("Pacote de atualização do Solretor", Packages);
        if (package is null)
        {
            return;
        }
        var staged = await _services.Api.UploadUpdatePackageAsync(package);
        InfoMessage = $"Versão {staged.Version} recebida e conferida. Instale quando o salão puder ficar alguns minutos sem o servidor.";
        // Update status is refetched after the upload so the staged list and the apply button
        // include the new version.
        _updates = await _services.Api.GetUpdatesAsync();
        Rebuild();
    });

    [RelayCommand]
    private Task ApplyUpdateAsync() => RunAsync(async () =>
    {
        // ApplicableVersion is re-read when the command runs, so nothing is sent if the cached
        // status no longer offers a version.
        if (ApplicableVersion is not { } version)
        {
            return;
        }
        await _services.Api.ApplyUpdateAsync(version);
        InfoMessage = $"Backup feito. O servidor está reiniciando na versão {version}; os terminais reconectam sozinhos em alguns minutos. Se a versão nova não subir, o servidor volta sozinho para a anterior.";
    });

    // --- Recovery key and support bundle -----------------------------------------------------

    public bool CanSaveSupportBundle => _context.Can("system.diagnostics");

    /// <summary>
    /// Gates IssueRecoveryKeyAsync through its CanExecute.
    /// </summary>
    public bool CanIssueRecoveryKey => _context.Can("security.recovery");

    /// <summary>The recovery key just issued, shown to whoever issued it.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasIssuedRecoveryKey))]
    public partial string IssuedRecoveryKey { get; set; }

    /// <summary>
    /// Drives visibility of the panel that shows the newly issued key.
    /// </summary>
    public bool HasIssuedRecoveryKey => IssuedRecoveryKey is not null;

    [RelayCommand(CanExecute = nameof(CanIssueRecoveryKey))]
    private Task IssueRecoveryKeyAsync() => RunAsync(async () =>
    {
        var result = await _services.Api.IssueRecoveryKeyAsync();
        // The key is kept only in this property for display; the message tells the user it will
        // not be shown again.
        IssuedRecoveryKey = result.RecoveryKey;
        InfoMessage = "Nova chave de recuperação emitida. Guarde-a fora deste computador: ela não será mostrada de novo. "
            + "Os backups feitos até agora continuam abrindo com a chave anterior.";
        // Refetched so the encryption section's recovery-key row turns from not issued to issued.
        _diagnostics = await _services.Api.GetDiagnosticsAsync();
        Rebuild();
    });

    [RelayCommand(CanExecute = nameof(CanSaveSupportBundle))]
    private Task SaveSupportBundleAsync() => RunAsync(async () =>
    {
        // The server supplies both the bundle bytes and the file name offered in the save dialog.
        var (bytes, suggestedName) = await _services.Api.GetSupportBundleAsync();
        var filter = new FileTypeFilter("Pacote de suporte", ["*.zip"]);
        // Null when the save dialog is cancelled, in which case no confirmation is shown.
        var saved = await _services.Files.SaveBinaryFileAsync("Salvar pacote de suporte", suggestedName, filter, bytes);
        if (saved is not null)
        {
            CopiedText = $"Pacote de suporte salvo em {saved}. Envie esse arquivo ao suporte da Zennotix.";
        }
    });

    /// <summary>
    /// Generated hook that runs after BarcodeScanner changes value; the owner's callback runs
    /// before the confirmation message is set.
    /// </summary>
    partial void OnBarcodeScannerChanged(bool value)
    {
        _onBarcodeScannerChanged?.Invoke(value);
        InfoMessage = value
            ? "Leitor de código de barras ligado neste caixa: leia a comanda em qualquer tela."
            : "Leitor de código de barras desligado neste caixa.";
    }
}
