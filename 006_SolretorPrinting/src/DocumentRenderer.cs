namespace Solretor.Printing;

using System.Globalization;
using System.Text.Json;

/// <summary>
/// Turns a queued document (its wire type and JSON payload) into the bytes its printer takes:
/// ESC/POS on thermal paper, plain text on A4. Payload fields are read case-insensitively and
/// absent ones are left out of the page.
/// </summary>
public static class DocumentRenderer
{
    private static readonly NumberFormatInfo Brazilian = new() { NumberDecimalSeparator = ",", NumberGroupSeparator = "." };

    /// <param name="printedAt">The moment stamped at the foot of the page; now when null.</param>
    public static byte[] Render(string documentType, string payloadJson, PrinterSettings printer, DateTimeOffset? printedAt = null)
    {
        Action<TicketWriter, JsonElement> body = documentType switch
        {
            "ORDER_TICKET" => OrderTicket,
            "PRE_BILL" => (page, root) => Bill(page, root, "CONFERÊNCIA DE CONTA"),
            "RECEIPT" => (page, root) => Bill(page, root, "RECIBO"),
            "CONSUMPTION_STATEMENT" => (page, root) => Bill(page, root, "EXTRATO DE CONSUMO"),
            "CASH_REPORT" => CashReport,
            "FISCAL_RECEIPT" => FiscalReceipt,
            "TEST_PAGE" => (page, root) => TestPage(page, root, printer),
            _ => throw new UnsupportedDocumentException(documentType)
        };

        using var payload = JsonDocument.Parse(string.IsNullOrWhiteSpace(payloadJson) ? "{}" : payloadJson);
        var page = new TicketWriter(printer.Kind);
        body(page, payload.RootElement);
        page.Line();
        page.Center("Solretor - " + Time(printedAt ?? DateTimeOffset.Now));
        return page.Finish();
    }

    private static void OrderTicket(TicketWriter page, JsonElement root)
    {
        page.Title("PEDIDO " + root.Text("orderNumber"));
        if (root.Text("station") is { } station)
        {
            page.Title(station);
        }

        Listed(page, root, "tables", "Mesa");
        Listed(page, root, "cards", "Comanda");
        if (root.Moment("submittedAt") is { } submitted)
        {
            page.Line("Enviado em " + Time(submitted));
        }

        page.Rule();
        foreach (var item in root.Items("items"))
        {
            var name = item.Text("productName", "name") ?? "";
            if (item.Text("variationName") is { } variation)
            {
                name += " (" + variation + ")";
            }

            page.Bold($"{Quantity(item)}x {name}");
            foreach (var modifier in item.Items("modifiers"))
            {
                page.Line("  + " + (modifier.ValueKind == JsonValueKind.String ? modifier.GetString() : modifier.Text("name", "optionName")));
            }

            if (item.Text("notes") is { } notes)
            {
                page.Line("  Obs.: " + notes);
            }

            if (item.Text("card") is { } card)
            {
                page.Line("  Comanda " + card);
            }
        }

        page.Rule();
    }

    /// <summary>Pre-bill, receipt and consumption statement: the lines, totals and payments of a bill.</summary>
    private static void Bill(TicketWriter page, JsonElement root, string title)
    {
        if (root.Text("unitName", "tradeName") is { } unit)
        {
            page.Center(unit);
        }

        page.Title(title);
        Listed(page, root, "tables", "Mesa");
        Labelled(page, root, "Atendimento", "sessionCode");
        Labelled(page, root, "Garçom", "waiterName");
        Labelled(page, root, "Pessoas", "guestCount");
        if (root.Moment("openedAt", "issuedAt") is { } opened)
        {
            page.Line("Aberta em " + Time(opened));
        }

        if (root.Moment("closedAt") is { } closed)
        {
            page.Line("Fechada em " + Time(closed));
        }

        page.Rule();
        foreach (var line in root.Items("lines", "items"))
        {
            var description = line.Text("description", "productName", "name") ?? "";
            page.Pair($"{Quantity(line)}x {description}{(line.Text("pending") == "true" ? " (pendente)" : "")}", Money(line.Number("totalCents")));
            if (line.Number("discountCents") is > 0 and var discount)
            {
                page.Pair("   desconto", "-" + Money(discount));
            }
        }

        page.Rule();
        Amount(page, root, "Subtotal", "subtotalCents");
        Amount(page, root, "Descontos nos itens", "itemDiscountCents");
        var rate = root.Number("serviceFeeRate");
        Amount(page, root, rate is > 0 ? $"Serviço ({(rate.Value * 100).ToString("0.##", Brazilian)}%)" : "Serviço", "serviceFeeCents", "serviceAmountCents");
        // The bill's payload nests the couvert ({attraction, totalCents, ...}); the statement's is flat.
        if (root.Field("couvert") is { ValueKind: JsonValueKind.Object } couvert)
            Amount(page, couvert, couvert.Text("attraction") is { } named ? "Couvert - " + named : "Couvert", "totalCents");
        else
            Amount(page, root, root.Text("couvertAttraction") is { } attraction ? "Couvert - " + attraction : "Couvert", "couvertCents");
        Amount(page, root, "Desconto", "billDiscountCents", "discountCents");
        Amount(page, root, "Acréscimo", "surchargeCents");
        if (root.Number("totalCents") is { } total)
        {
            page.Bold(Aligned(page, "TOTAL", Money(total)));
        }

        var payments = root.Items("payments").Where(p => p.Text("status") != "VOIDED").ToList();
        if (payments.Count > 0)
        {
            page.Rule();
            foreach (var payment in payments)
            {
                var method = Method(payment.Text("method"));
                page.Pair(payment.Text("categoryName") is { } category && category != method ? $"{method} ({category})" : method, Money(payment.Number("amountCents")));
                Amount(page, payment, "  troco", "changeCents");
            }

            Amount(page, root, "Pago", "paidCents");
        }

        if (root.Number("balanceCents") is > 0 and var balance)
        {
            page.Pair("A pagar", Money(balance));
        }

        page.Line();
        page.Center("Não é documento fiscal");
    }

    private static void CashReport(TicketWriter page, JsonElement root)
    {
        page.Title("FECHAMENTO DE CAIXA");
        if (root.Text("cashRegisterName") is { } register)
        {
            page.Center(register);
        }

        if (root.Moment("openedAt") is { } opened)
        {
            page.Line("Abertura:   " + Time(opened));
        }

        if (root.Moment("closedAt") is { } closed)
        {
            page.Line("Fechamento: " + Time(closed));
        }

        page.Rule();
        Amount(page, root, "Fundo de troco", "openingBalanceCents");
        Amount(page, root, "Vendas", "salesCents");
        Labelled(page, root, "Contas fechadas", "closedBillsCount");
        Amount(page, root, "Esperado na gaveta", "expectedBalanceCents");
        Amount(page, root, "Contado", "countedBalanceCents");
        Amount(page, root, "Diferença na gaveta", "differenceCents");
        var conference = root.Items("conference").ToList();
        if (conference.Count > 0)
        {
            page.Rule();
            page.Bold("CONFERÊNCIA");
            foreach (var line in conference)
            {
                var method = Method(line.Text("method"));
                page.Line(line.Text("name") is { } name && name != method ? $"{method} - {name}" : method);
                Amount(page, line, "  esperado", "expectedCents");
                page.Pair("  contado", line.Number("countedCents") is { } counted ? Money(counted) : "-");
                Amount(page, line, "  diferença", "differenceCents");
            }
        }

        page.Rule();
        if (root.Number("totalDifferenceCents") is { } difference)
        {
            page.Bold(Aligned(page, "DIFERENÇA TOTAL", Money(difference)));
        }

        if (root.Text("notes") is { } notes)
        {
            page.Line("Obs.: " + notes);
        }

        page.Line();
        page.Line();
        page.Center(new string('_', page.Width * 3 / 4));
        page.Center("Responsável");
    }

    /// <summary>The NFC-e's auxiliary document (DANFE NFC-e): issuer, items, total, payments, access key and QR code.</summary>
    private static void FiscalReceipt(TicketWriter page, JsonElement root)
    {
        var issuer = root.Field("issuer") ?? default;
        var sale = root.Field("sale") ?? default;
        if (issuer.Text("tradeName") is { } tradeName)
        {
            page.Title(tradeName);
        }

        page.Center(issuer.Text("name") ?? "");
        page.Center($"CNPJ {issuer.Text("cnpj")}  IE {issuer.Text("stateRegistration")}");
        page.Center(issuer.Text("address") ?? "");
        page.Rule();
        page.Center("DANFE NFC-e - Documento Auxiliar da Nota Fiscal de Consumidor Eletrônica");
        page.Rule();
        var items = sale.Items("items").ToList();
        foreach (var item in items)
        {
            page.Line($"{item.Text("number")} {item.Text("code")} {item.Text("name")}");
            page.Pair($"   {Quantity(item)} {item.Text("commercialUnit") ?? "UN"} x {Money(item.Number("unitPriceCents"))}", Money(item.Number("totalCents")));
            if (item.Number("discountCents") is > 0 and var discount)
            {
                page.Pair("   desconto", "-" + Money(discount));
            }
        }

        page.Rule();
        page.Pair("Qtde. total de itens", items.Count.ToString(CultureInfo.InvariantCulture));
        page.Bold(Aligned(page, "Valor a pagar", Money(sale.Number("totalCents"))));
        page.Pair("FORMA DE PAGAMENTO", "VALOR PAGO");
        foreach (var payment in sale.Items("payments"))
        {
            var method = Method(payment.Text("method"));
            page.Pair(payment.Text("cardBrand") is { } brand ? $"{method} {brand}" : method, Money(payment.Number("amountCents")));
        }

        page.Rule();
        if (root.Text("environment") != "PRODUCTION")
        {
            page.Bold("EMITIDA EM AMBIENTE DE HOMOLOGAÇÃO - SEM VALOR FISCAL");
        }

        var issued = root.Moment("authorizedAt") is { } at ? Time(at) : "";
        page.Center($"NFC-e nº {root.Text("number")} Série {root.Text("series")} {issued}");
        page.Center("Consulte pela Chave de Acesso em");
        page.Center(string.Join(' ', (root.Text("accessKey") ?? "").Chunk(4).Select(group => new string(group))));
        page.Center("Protocolo de autorização: " + root.Text("protocol"));
        page.Center("CONSUMIDOR NÃO IDENTIFICADO");
        if (root.Text("qrCode") is { } qrCode)
        {
            page.Qr(qrCode);
        }
    }

    private static void TestPage(TicketWriter page, JsonElement root, PrinterSettings printer)
    {
        page.Title("PÁGINA DE TESTE");
        page.Line("Impressora: " + (root.Text("printer", "printerName") ?? printer.Describe()));
        page.Line($"Papel: {printer.Kind} ({page.Width} colunas)");
        page.Line("Conexão: " + printer.Describe());
        page.Line("Acentos: áéíóú âêô ãõ à ç ÁÉÍÓÚ ÃÕ Ç");
        page.Rule();
        page.Line(string.Concat(Enumerable.Range(1, page.Width).Select(column => (char)('0' + column % 10))));
        page.Rule();
        page.Center("Se esta página saiu inteira, a impressora está pronta.");
    }

    private static void Listed(TicketWriter page, JsonElement root, string field, string label)
    {
        var values = root.Items(field).Select(value => value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText()).ToList();
        if (values.Count > 0)
        {
            page.Bold($"{label}{(values.Count > 1 ? "s" : "")}: {string.Join(", ", values)}");
        }
    }

    private static void Labelled(TicketWriter page, JsonElement root, string label, string field)
    {
        if (root.Text(field) is { } value)
        {
            page.Line($"{label}: {value}");
        }
    }

    /// <summary>A money line, left out when the payload has no such amount or it is zero.</summary>
    private static void Amount(TicketWriter page, JsonElement root, string label, params string[] fields)
    {
        if (root.Number(fields) is { } cents && cents != 0)
        {
            page.Pair(label, Money(cents));
        }
    }

    private static string Aligned(TicketWriter page, string label, string value) =>
        label + new string(' ', Math.Max(1, page.Width - label.Length - value.Length)) + value;

    private static string Quantity(JsonElement item) =>
        (item.Number("quantity") ?? 1).ToString("0.###", Brazilian);

    private static string Money(decimal? cents) =>
        (cents < 0 ? "-R$ " : "R$ ") + Math.Abs((cents ?? 0) / 100).ToString("#,##0.00", Brazilian);

    private static string Time(DateTimeOffset moment) =>
        moment.ToLocalTime().ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);

    private static string Method(string? method) => method switch
    {
        "CASH" => "Dinheiro",
        "PIX" => "Pix",
        "DEBIT" => "Débito",
        "CREDIT" => "Crédito",
        "VOUCHER" => "Vale-refeição",
        "COURTESY" => "Cortesia",
        null => "Pagamento",
        _ => method
    };
}
