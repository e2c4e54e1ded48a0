/*
 * Sends consumer fiscal documents to Focus NFe over HTTP and maps the replies back to document
 * states. IssueAsync builds a JSON body from the stored draft payload and the fiscal profile, then
 * posts it under a reference derived from the document id. It reads the reply tolerantly and
 * passes the status field through Interpret. CancelAsync sends a DELETE under the same reference
 * with a justification. Every request is authorized with the configured token, and amounts stored
 * in cents are rendered as reais strings by Amount.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Solretor.Api.Hosting;
using Solretor.ServiceDefaults;
using Microsoft.Extensions.Options;

namespace Solretor.Api.Modules.Fiscal;

/// <summary>
/// Emite documentos fiscais de consumidor (NFC-e, modelo 65) através da Focus NFe. A Focus
/// recebe o documento de forma assíncrona: a primeira resposta normalmente é
/// <c>processando_autorizacao</c>, e a autorização chega depois, por webhook ou consulta.
/// </summary>
public sealed class FocusNfeIssuer : IFiscalIssuer
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; WhenWritingNull drops
    /// null-valued properties, as in the cancellation body object.
    /// </summary>
    static readonly JsonSerializerOptions FocusJson = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Requests use relative paths such as v2/nfce, so this client must already carry the Focus
    /// base address.
    /// </summary>
    readonly HttpClient http;
    readonly IOptions<SolretorOptions> options;
    readonly ILogger<FocusNfeIssuer> log;

    public FocusNfeIssuer(HttpClient http, IOptions<SolretorOptions> options, ILogger<FocusNfeIssuer> log)
    {
        this.http = http;
        this.options = options;
        this.log = log;
    }

    // O identificador do esboço é usado como referência única na Focus.
    static string Reference(FiscalDocument document) => document.Id.ToString("N");

    /// <summary>
    /// The token is read through the options on each access, so IsConfigured, BlockersAsync and
    /// Authorize all see the same configured value.
    /// </summary>
    FocusOptions Settings => options.Value.Fiscal.Focus;

    /// <inheritdoc />
    public bool IsConfigured => !string.IsNullOrWhiteSpace(Settings.Token);

    /// <inheritdoc />
    public Task<IReadOnlyList<string>> BlockersAsync(FiscalProfile profile, CancellationToken ct)
    {
        // O token nunca sai do servidor, portanto até a credencial da Focus é verificada aqui e
        // não somente na interface. Uma máquina não configurada não sabe transmitir.
        IReadOnlyList<string> blockers
            = IsConfigured ? [] : ["O token da Focus NFe não está configurado neste servidor (Solretor:Fiscal:Focus:Token)."];
        // The profile is not inspected here; the only blocker is a blank or missing token, which
        // yields a single message.
        return Task.FromResult(blockers);
    }

    /// <inheritdoc />
    public async Task<IssueOutcome> IssueAsync(FiscalProfile profile, FiscalDocument document, CancellationToken ct)
    {
        // Only transport failures are caught. An HttpRequestException, or a TaskCanceledException
        // from a timeout or from ct, becomes Contingency so the draft stays pending for resending.
        // Exceptions from Build, such as a payload missing items or payments, propagate to the
        // caller.
        try
        {
            // The draft id in N form (32 hex digits, no hyphens) is the ref query value, and
            // CancelAsync uses the same form so both calls address the same Focus document.
            using var request = new HttpRequestMessage(HttpMethod.Post, $"v2/nfce?ref={Reference(document)}")
            {
                Content = JsonContent.Create(Build(profile, document), options: FocusJson)
            };
            Authorize(request);
            using var response = await http.SendAsync(request, ct);
            var body = await ReadAsync(response, ct);
            // Interpret matches the status field first and looks at the HTTP code only when the
            // status is unrecognized. A 401 or 403 with an unknown status leaves the document
            // Pending with a token message. Any other unknown reply becomes Rejected: a 500 with
            // an HTML body, read as {}, gives "Resposta inesperada da Focus NFe (500)."
            return Interpret(body, response.StatusCode);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            log.LogWarning(e, "Focus NFe unreachable while issuing document {Document}", document.Id);
            return new IssueOutcome(
                FiscalDocumentStatus.Contingency,
                Key: null, Protocol: null, QrCodeUrl: null, XmlUrl: null,
                "Não foi possível falar com a Focus NFe. O documento continua pendente e será reenviado.");
        }
    }

    /// <inheritdoc />
    public async Task<IssueOutcome> CancelAsync(FiscalProfile profile, FiscalDocument document, string reason, CancellationToken ct)
    {
        // Unlike IssueAsync, this method does not catch transport failures, so they reach the
        // caller.
        using var request = new HttpRequestMessage(HttpMethod.Delete, $"v2/nfce/{Reference(document)}")
        {
            Content = JsonContent.Create(new { justificativa = reason }, options: FocusJson)
        };
        Authorize(request);
        using var response = await http.SendAsync(request, ct);
        var body = await ReadAsync(response, ct);
        var status = Text(body, "status");
        // Only a cancelado status counts as success. Any other reply keeps the document's current
        // status and carries the Focus message, or a fixed refusal text when none is found.
        return status == "cancelado"
            ? new IssueOutcome(FiscalDocumentStatus.Cancelled, Key: null, Protocol: Text(body, "numero_protocolo"),
                QrCodeUrl: null, XmlUrl: null, Message: null)
            : new IssueOutcome(
                document.Status, Key: null, Protocol: null, QrCodeUrl: null, XmlUrl: null,
                Message: Message(body) ?? "A SEFAZ recusou o cancelamento.");
    }

    void Authorize(HttpRequestMessage request)
    {
        // A Focus usa o token como usuário de autenticação HTTP com senha vazia.
        var credential = Convert.ToBase64String(Encoding.UTF8.GetBytes(Settings.Token + ":"));
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", credential);
    }

    /// <summary>
    /// Never throws on bad JSON: blank and unparsable bodies both become {}, so later Text lookups
    /// simply return null.
    /// </summary>
    static async Task<JsonElement> ReadAsync(HttpResponseMessage response, CancellationToken ct)
    {
        var raw = await response.Content.ReadAsStringAsync(ct);
        try
        {
            using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(raw) ? "{}" : raw);
            // Clone detaches the element from the JsonDocument, which is disposed when the using
            // scope ends.
            return document.RootElement.Clone();
        }
        catch (JsonException)
        {
            using var empty = JsonDocument.Parse("{}");
            return empty.RootElement.Clone();
        }
    }

    /// <summary>
    /// Traduz a resposta da Focus no estado do esboço. <c>processando_autorizacao</c> não é erro,
    /// pois a autorização definitiva chega depois e uma segunda transmissão levantaria a
    /// duplicidade de uso.
    /// </summary>
    static IssueOutcome Interpret(JsonElement body, HttpStatusCode code) => Text(body, "status") switch
    {
        "autorizado" => new IssueOutcome(
            FiscalDocumentStatus.Authorized,
            Text(body, "chave_nfe"), Text(body, "numero_protocolo"), Text(body, "qrcode_url"),
            Text(body, "caminho_xml_nota_fiscal"), Message: null),
        "processando_autorizacao" => new IssueOutcome(
            FiscalDocumentStatus.Contingency, null, null, null, null,
            "A SEFAZ ainda está processando a autorização."),
        "cancelado" => new IssueOutcome(
            FiscalDocumentStatus.Cancelled, Key: null, Text(body, "numero_protocolo"), null, null, null),
        "erro_autorizacao" or "denegado" => new IssueOutcome(
            FiscalDocumentStatus.Rejected, Key: null, Protocol: null, QrCodeUrl: null, XmlUrl: null, Message(body)),
        _ when code is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => new IssueOutcome(
            FiscalDocumentStatus.Pending, null, null, null, null,
            "A Focus NFe recusou o token desta instalação. Verifique a configuração fiscal do servidor."),
        _ => new IssueOutcome(
            FiscalDocumentStatus.Rejected, Key: null, Protocol: null, QrCodeUrl: null, XmlUrl: null,
            Message(body) ?? $"Resposta inesperada da Focus NFe ({(int)code}).")
    };

    /// <summary>
    /// Returns the property's string only when body is an object and the property is a JSON string;
    /// numbers, arrays, nulls and missing properties give null.
    /// </summary>
    static string? Text(JsonElement body, string property)
        => body.ValueKind == JsonValueKind.Object && body.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    static string? Message(JsonElement body)
    {
        // Collects mensagem_sefaz, mensagem and a string-valued erros in that order and skips
        // blank ones, so "X" and "Y" give "X · Y".
        var parts = new[] { "mensagem_sefaz", "mensagem", "erros" }
            .Select(p => Text(body, p)).Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
        if (parts.Count > 0) return string.Join(" · ", parts);
        // When erros is not a string, an array is joined by each element's mensagem, skipping
        // elements without one; an empty array gives an empty string, and any other shape gives
        // null.
        if (body.ValueKind != JsonValueKind.Object || !body.TryGetProperty("erros", out var errors)) return null;
        return errors.ValueKind == JsonValueKind.Array
            ? string.Join(" · ", errors.EnumerateArray().Select(e => Text(e, "mensagem")).Where(m => m is not null))
            : null;
    }

    /// <summary>
    /// Monta o documento a partir do esboço gravado: emitente, itens com CFOP e CSOSN e
    /// pagamentos. Os valores ficam em reais, com duas casas decimais, e não em centavos.
    /// </summary>
    static object Build(FiscalProfile profile, FiscalDocument document)
    {
        // The stored payload must hold items and payments arrays with the properties read below,
        // because GetProperty throws when one is missing.
        using var payload = JsonDocument.Parse(document.Payload);
        var root = payload.RootElement;
        var items = root.GetProperty("items").EnumerateArray().Select(item =>
        {
            var quantity = item.GetProperty("quantity").GetInt32();
            // Unit prices arrive in cents, and the gross value is unit price times quantity, so 3
            // × 1250 cents gives 3750 and "37.50". Commercial and taxable unit and quantity are
            // filled from the same source values.
            var unitPrice = Money.OfCents(item.GetProperty("unitPriceCents").GetInt64());
            var row = new Dictionary<string, object?>
            {
                ["numero_item"] = item.GetProperty("number").GetInt32(),
                ["codigo_produto"] = Text(item, "code"),
                ["descricao"] = Text(item, "name"),
                ["codigo_ncm"] = Text(item, "ncm"),
                ["cest"] = Text(item, "cest"),
                ["cfop"] = Text(item, "cfop"),
                ["unidade_comercial"] = Text(item, "commercialUnit"),
                ["unidade_tributavel"] = Text(item, "commercialUnit"),
                ["quantidade_comercial"] = quantity,
                ["quantidade_tributavel"] = quantity,
                ["valor_unitario_comercial"] = Amount(unitPrice.Cents),
                ["valor_unitario_tributavel"] = Amount(unitPrice.Cents),
                ["valor_bruto"] = Amount(unitPrice.Times(quantity).Cents),
                ["valor_desconto"] = Amount(item.GetProperty("discountCents").GetInt64()),
                ["icms_origem"] = item.GetProperty("origin").GetInt32()
            };
            // A profile whose TaxRegime is 3 sends the item's taxCode as icms_situacao_tributaria;
            // every other regime sends it as icms_codigo_situacao_operacao_simples.
            var taxKey = profile.TaxRegime == 3 ? "icms_situacao_tributaria" : "icms_codigo_situacao_operacao_simples";
            row[taxKey] = Text(item, "taxCode");
            return row;
        }).ToList();
        // Payments are mapped one by one through Payment, in payload order.
        var payments = root.GetProperty("payments").EnumerateArray().Select(Payment).ToList();
        // data_emissao is the draft's creation time written with invariant culture and a numeric
        // offset such as -03:00.
        return new Dictionary<string, object?>
        {
            ["cnpj_emitente"] = profile.Cnpj,
            ["data_emissao"] = document.CreatedAt.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture),
            ["natureza_operacao"] = "Venda ao consumidor",
            ["presenca_comprador"] = 1,
            ["modalidade_frete"] = 9,
            ["local_destino"] = 1,
            ["serie"] = document.Series,
            ["numero"] = document.Number,
            ["items"] = items,
            ["formas_pagamento"] = payments
        };
    }

    /// <summary>
    /// Converts one payload payment into a Focus payment entry, with the cents amount rendered
    /// through Amount.
    /// </summary>
    static Dictionary<string, object?> Payment(JsonElement payment)
    {
        // bankCredited is passed as the dynamic Pix flag. A PIX payment with bankCredited true
        // gets code 17 and the terminal fields below; without it, the payment gets 20 and none of
        // those fields. A missing method string matches no case and becomes 99.
        var method = FocusPaymentMethod(Text(payment, "method"), Flag(payment, "bankCredited"));
        var entry = new Dictionary<string, object?>
        {
            ["forma_pagamento"] = method,
            ["valor_pagamento"] = Amount(payment.GetProperty("amountCents").GetInt64())
        };
        if (method is "03" or "04" or "10" or "17")
        {
            // Cartão, voucher e Pix dinâmico levam os dados da transação na maquininha.
            entry["tipo_integracao"] = Flag(payment, "integrated") ? "1" : "2";
            // Missing acquirer, authorization or terminal values stay null here and are removed
            // below.
            entry["cnpj_credenciadora"] = Text(payment, "acquirerCnpj");
            // The brand is trimmed and upper-cased before matching, so " visa " gives 01; a blank
            // brand gives null, which is removed below, and an unlisted brand gives 99.
            entry["bandeira_operadora"] = CardBrandCode(Text(payment, "cardBrand"));
            entry["numero_autorizacao"] = Text(payment, "authorizationCode");
            entry["id_terminal_pagamento"] = Text(payment, "terminalId");
        }
        // Keys with null values are removed so the entry carries only present data. The keys are
        // copied into a list first because the dictionary cannot change while it is being
        // enumerated.
        foreach (var empty in entry.Where(e => e.Value is null).Select(e => e.Key).ToList()) entry.Remove(empty);
        return entry;
    }

    /// <summary>
    /// True only for a JSON true; a missing property, false, a string "true" or any other kind
    /// gives false.
    /// </summary>
    static bool Flag(JsonElement element, string property)
        => element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Traduz o meio de pagamento para o código da Focus. Pix dinâmico usa 17 e Pix estático
    /// usa 20; meios desconhecidos caem em 99.
    /// </summary>
    internal static string FocusPaymentMethod(string method, bool dynamicPix = false) => method switch
    {
        "CASH" => "01",
        "CREDIT" => "03",
        "DEBIT" => "04",
        "VOUCHER" => "10",
        "PIX" when dynamicPix => "17",
        "PIX" => "20",
        "COURTESY" => "90",
        _ => "99"
    };

    /// <summary>
    /// Traduz o nome da bandeira informado no pagamento para o código de credenciadora da
    /// SEFAZ. Sem bandeira não há código; bandeira desconhecida vira 99.
    /// </summary>
    internal static string CardBrandCode(string? brand) => brand?.Trim().ToUpperInvariant() switch
    {
        "VISA" => "01",
        null or "" => null!,
        "MASTER" or "MASTERCARD" => "02",
        "AMEX" or "AMERICAN EXPRESS" or "AMERICANEXPRESS" => "03",
        "SOROCRED" => "04",
        "DINERS" or "DINERSCLUB" => "05",
        "ELO" => "06",
        "HIPERCARD" => "07",
        "AURA" => "08",
        "CABAL" => "09",
        "ALELO" => "10",
        "BANESCARD" => "11",
        "CALCARD" => "12",
        "CREDZ" => "13",
        "DISCOVER" => "14",
        "GOODCARD" => "15",
        "GREENCARD" => "16",
        "HIPER" => "17",
        "JCB" => "18",
        "MAIS" => "19",
        "MAXVAN" => "20",
        "POLICARD" => "21",
        "REDECOMPRAS" => "22",
        "SODEXO" => "23",
        "VALECARD" => "24",
        "VEROCHEQUE" => "25",
        "VR" => "26",
        "TICKET" => "27",
        _ => "99"
    };

    /// <summary>
    /// Cents are divided as decimal, so no floating-point rounding enters. 1234 gives "12.34", 5
    /// gives "0.05" and -150 gives "-1.50", always with a dot as separator.
    /// </summary>
    static string Amount(long cents) => ((decimal)cents / 100).ToString("0.00", CultureInfo.InvariantCulture);
}
