/*
 * Checks which printer settings PrinterSettings.Parse refuses, and what DocumentRenderer prints
 * for order tickets and pre-bills.
 */
using System.Text;
using Solretor.Printing;

namespace Solretor.Tests.Printing;

public class PrinterSettingsTests
{
    /// <summary>
    /// Each row must throw: empty text, an empty object, non-JSON, a serial transport, tcp without
    /// a host, a port above 65535, and a matrix printer on tcp.
    /// </summary>
    [Theory]
    [InlineData("THERMAL_80", "")]
    [InlineData("THERMAL_80", "{}")]
    [InlineData("THERMAL_80", "não é json")]
    [InlineData("THERMAL_80", """{"transport":"serial"}""")]
    [InlineData("THERMAL_80", """{"transport":"tcp","port":9100}""")]
    [InlineData("THERMAL_80", """{"transport":"tcp","host":"127.0.0.1","port":70000}""")]
    [InlineData("MATRICIAL", """{"transport":"tcp","host":"127.0.0.1"}""")]
    public void Unusable_printer_settings_are_configuration_errors(string kind, string connection)
    {
        Assert.Throws<PrinterConfigurationException>(() => PrinterSettings.Parse(kind, connection));
    }

    [Fact]
    public void Renderer_refuses_an_unknown_document_type()
    {
        var printer = PrinterSettings.Parse("THERMAL_80", """{"transport":"tcp","host":"127.0.0.1"}""");

        // Parsing succeeds here, so the exception comes from the LABEL document type alone.
        Assert.Throws<UnsupportedDocumentException>(() => DocumentRenderer.Render("LABEL", "{}", printer));
    }

    [Fact]
    public void Order_ticket_prints_the_payload_fields_whatever_their_casing()
    {
        var printer = PrinterSettings.Parse("A4", """{"transport":"cups","queue":"cozinha"}""");
        // The keys mix PascalCase and camelCase, so the renderer has to match field names without
        // regard to case.
        const string payload = """
            {"OrderNumber":42,"Station":"Cozinha","tables":["7"],"Items":[
             {"ProductName":"Feijoada","VariationName":"Grande","Quantity":2,"Modifiers":["Ponto: sem pimenta"],"Notes":"sem cebola"}]}
            """;

        // The A4 output is decoded as UTF-8 text for the assertions.
        var text = Encoding.UTF8.GetString(DocumentRenderer.Render("ORDER_TICKET", payload, printer));

        Assert.Contains("PEDIDO 42", text);
        Assert.Contains("Mesa: 7", text);
        Assert.Contains("2x Feijoada (Grande)", text);
        Assert.Contains("+ Ponto: sem pimenta", text);
        Assert.Contains("Obs.: sem cebola", text);
    }

    [Fact]
    public void Pre_bill_prints_the_couvert_the_bill_payload_nests()
    {
        var printer = PrinterSettings.Parse("A4", """{"transport":"cups","queue":"caixa"}""");
        const string payload = """
            {"subtotalCents":10000,"serviceFeeCents":1000,"totalCents":15500,
             "couvert":{"attraction":"Trio Forró","people":3,"totalCents":4500}}
            """;

        var text = Encoding.UTF8.GetString(DocumentRenderer.Render("PRE_BILL", payload, printer));

        // The couvert line shows the couvert's own 4500 cents as R$ 45,00.
        Assert.Matches(@"Couvert - Trio Forró\s+R\$\s45,00", text);
        // 15500 is the bill's totalCents, and the couvert line must not pick it up in place of the
        // nested one.
        Assert.DoesNotMatch(@"Couvert.*155,00", text);
    }
}
