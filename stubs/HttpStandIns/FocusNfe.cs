// Stand-in for the Focus NFe API (NFC-e, v2) on loopback. POST /v2/nfce?ref=REF checks the HTTP
// Basic token, the issuer, the items (NCM, CFOP, the tax code the regime asks for, amounts) and that
// the payments cover the items, then authorizes the document with the 44-digit access key it computes
// (UF, year and month, CNPJ, model 65, series, number, a code from the reference, mod-11 digit) and a
// protocol; a reference already authorized gets the same answer again. Faults answer 401 or 422.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace Solretor.StandIns;

public static class FocusNfe
{
    /// <param name="stateCode">The IBGE code of the issuer's state, as Focus keeps it for the company (31 = MG).</param>
    public static WebApplication Create(string url, string token, string stateCode = "31")
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        var app = builder.Build();
        var authorized = new System.Collections.Concurrent.ConcurrentDictionary<string, object>();
        var expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(token + ":"));
        app.MapPost("/v2/nfce", async (string? @ref, HttpRequest request) =>
        {
            if (request.Headers.Authorization.ToString() != expected)
                return Results.Json(new { codigo = "nao_autorizado", mensagem = "Token de acesso inválido." }, statusCode: 401);
            if (string.IsNullOrWhiteSpace(@ref))
                return Refuse("Informe a referência (ref).");
            if (authorized.TryGetValue(@ref, out var again)) return Results.Json(again, statusCode: 201);

            using var body = await JsonDocument.ParseAsync(request.Body);
            var nfce = body.RootElement;
            var cnpj = Text(nfce, "cnpj_emitente");
            if (cnpj is not { Length: 14 } || !cnpj.All(char.IsAsciiDigit)) return Refuse("CNPJ do emitente inválido.");
            if (!DateTimeOffset.TryParse(Text(nfce, "data_emissao"), CultureInfo.InvariantCulture, out var issued)) return Refuse("Data de emissão inválida.");
            var series = Number(nfce, "serie");
            var number = Number(nfce, "numero");
            if (series is not (>= 0 and <= 999) || number is not (>= 1 and <= 999_999_999)) return Refuse("Série ou número inválido.");

            decimal items = 0, paid = 0;
            foreach (var item in Array(nfce, "items"))
            {
                var n = Number(item, "numero_item");
                if (Text(item, "codigo_ncm") is not { Length: 8 }) return Refuse($"Item {n}: NCM deve ter 8 dígitos.");
                if (Text(item, "cfop") is not { Length: 4 }) return Refuse($"Item {n}: CFOP deve ter 4 dígitos.");
                var simples = Text(item, "icms_codigo_situacao_operacao_simples");
                var normal = Text(item, "icms_situacao_tributaria");
                if (simples is not { Length: 3 } && normal is not { Length: 2 })
                    return Refuse($"Item {n}: informe o CSOSN (3 dígitos) ou o CST do ICMS (2 dígitos).");
                var gross = Amount(item, "valor_bruto");
                if (gross != Amount(item, "valor_unitario_comercial") * Number(item, "quantidade_comercial"))
                    return Refuse($"Item {n}: valor bruto não confere com quantidade e valor unitário.");
                items += gross - Amount(item, "valor_desconto");
            }

            foreach (var payment in Array(nfce, "formas_pagamento")) paid += Amount(payment, "valor_pagamento");
            if (items <= 0) return Refuse("A nota não tem itens.");
            if (paid < items) return Refuse($"Pagamentos ({paid:0.00}) não cobrem o total dos itens ({items:0.00}).");

            var code = (BitConverter.ToUInt32(SHA256.HashData(Encoding.UTF8.GetBytes(@ref))) % 100_000_000).ToString("D8");
            var key = $"{stateCode}{issued:yyMM}{cnpj}65{series:D3}{number:D9}1{code}";
            key += CheckDigit(key);
            var answer = new
            {
                status = "autorizado",
                status_sefaz = "100",
                mensagem_sefaz = "Autorizado o uso da NF-e",
                chave_nfe = "NFe" + key,
                numero_protocolo = $"1{stateCode}{DateTimeOffset.UtcNow:yyMMddHHmmss}",
                qrcode_url = $"http://{request.Host}/nfce/qrcode?p={key}|2|2|1",
                caminho_xml_nota_fiscal = $"/arquivos/{cnpj}/{issued:yyyyMM}/XMLs/{key}-nfe.xml",
            };
            authorized[@ref] = answer;
            return Results.Json(answer, statusCode: 201);
        });
        return app;
    }

    /// <summary>The access key's last digit: modulo 11 with weights 2 to 9 from the right; 10 and 11 give 0.</summary>
    public static int CheckDigit(string digits)
    {
        var sum = digits.Reverse().Select((c, i) => (c - '0') * (2 + i % 8)).Sum();
        var digit = 11 - sum % 11;
        return digit >= 10 ? 0 : digit;
    }

    private static IResult Refuse(string message) =>
        Results.Json(new { codigo = "requisicao_invalida", mensagem = message }, statusCode: 422);

    private static string? Text(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static long? Number(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : null;

    private static decimal Amount(JsonElement e, string name) =>
        decimal.TryParse(Text(e, name), NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? value : -1;

    private static IEnumerable<JsonElement> Array(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray() : [];
}
