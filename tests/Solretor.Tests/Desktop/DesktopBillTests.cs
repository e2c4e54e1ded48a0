/*
 * Drives the bill screen end to end against PaymentsServerFixture. The owner's API client first
 * arranges a table, a couvert with an attraction playing now, two products, a seated session with
 * a submitted order, an open cash session and payment settings. A Till shell then opens that
 * session's bill. The test generates the bill, adds a service fee, a couvert exemption and a
 * discount, pays cash with change and refunds part of it. It splits the balance in two, settles
 * one part on the card terminal and the other by Pix, then closes and reopens the bill. Each
 * assertion passes ErrorMessage as its failure text, so a refusal shows why.
 */
using Solretor.Contracts;
using Solretor.Desktop.ViewModels;

namespace Solretor.Tests.Desktop;

/// <summary>D8: the bill screen, from the pre-bill to the close and back, with the server's simulators.</summary>
public sealed class DesktopBillTests(PaymentsServerFixture server) : IClassFixture<PaymentsServerFixture>
{
    [Fact]
    public void Bill_is_generated_adjusted_paid_three_ways_split_closed_and_reopened() => UiThread.Run(async () =>
    {
        var owner = await server.SignInAsync();
        var tag = Till.Tag();
        var area = await owner.ArrangeAsync<AreaResponse>("areas", new AreaRequest("Palco " + tag));
        var table = await owner.ArrangeAsync<TableResponse>("tables", new TableRequest(area.Id, "P" + tag));
        // Couvert on in this area, tonight's attraction playing now in the unit's time zone.
        var me = await owner.ArrangeAsync<MeResponse>("me", method: HttpMethod.Get);
        // The attraction window runs from an hour before to an hour after the current time in the
        // unit's own time zone, so couvert is charged whatever hour the test runs.
        var now = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTimeOffset.UtcNow, me.AvailableUnits[0].Timezone);
        await owner.ArrangeAsync<CouvertSettingsResponse>("couvert/settings",
            new CouvertSettingsRequest(true, 2000, "20:00", "23:00", "PER_PERSON", AreaIds: [area.Id]), HttpMethod.Put);
        await owner.ArrangeAsync<CouvertAttractionResponse>("couvert/attractions", new CouvertAttractionRequest(DateOnly.FromDateTime(now.DateTime),
            "Trio Forró", now.AddHours(-1).ToString("HH:mm"), now.AddHours(1).ToString("HH:mm"), 2000), HttpMethod.Put);
        var category = await owner.ArrangeAsync<CategoryResponse>("menu/categories", new CategoryRequest("Pratos " + tag));
        var fish = await owner.ArrangeAsync<ProductResponse>("menu/products", new ProductRequest(category.Id, "MQ" + tag, "Moqueca", BasePriceCents: 10000));
        var juice = await owner.ArrangeAsync<ProductResponse>("menu/products", new ProductRequest(category.Id, "SU" + tag, "Suco", BasePriceCents: 1000));
        var seated = await owner.ArrangeAsync<SessionResponse>("service-sessions", new OpenSessionRequest(SessionKinds.DineIn, [table.Id], 3, null, null));
        var order = await owner.ArrangeAsync<OrderResponse>("orders", new CreateOrderRequest(seated.Id, Items: [new AddItemRequest(fish.Id, 1), new AddItemRequest(juice.Id, 2)]));
        await owner.ArrangeAsync<OrderResponse>($"orders/{order.Id}/submit");
        var register = await owner.ArrangeAsync<CashRegisterResponse>("cash/registers", new CashRegisterRequest("CX" + tag, "Caixa " + tag));
        await owner.ArrangeAsync<CashSessionResponse>("cash/sessions", new OpenCashSessionRequest(register.Id, 10000));
        await owner.ArrangeAsync<PaymentSettingsResponse>("payment-settings",
            new PaymentSettingsRequest("bar@exemplo.com.br", "Bar do Porto", "Recife"), HttpMethod.Put);

        await using var till = new Till();
        var shell = await till.ShellAsync(server);
        shell.OpenBill(seated.Id);
        var bill = await Till.PageAsync<BillViewModel>(shell);
        // Only the order exists so far, so the screen opens with no bill.
        Assert.True(bill.HasNoBill, bill.ErrorMessage);
        await bill.GenerateBillCommand.ExecuteAsync(null);
        // 1 × 10000 for the moqueca plus 2 × 1000 for the juices.
        Assert.Equal(12000, bill.Bill!.SubtotalCents);

        bill.ChargeServiceFeeOnBill = true;
        bill.BillServiceFeePercentText = "12";
        bill.ServiceFeeReason = "Combinado com a mesa";
        await bill.ApplyServiceFeeCommand.ExecuteAsync(null);
        // 12 percent of the 12000 subtotal.
        Assert.Equal(1440, bill.Bill.ServiceFeeCents);
        Assert.Equal(3, bill.CouvertPeopleInput);
        // Three people were seated; exempting one leaves 2 × 2000 = 4000 of couvert.
        bill.CouvertExemptInput = 1;
        await bill.SaveCouvertCommand.ExecuteAsync(null);
        Assert.Equal(4000, bill.Bill.CouvertCents);
        // Typed with a decimal comma, as the assertion below shows the screen reads it: 4,40
        // becomes 440 cents.
        bill.AdjustmentAmountText = "4,40";
        bill.AdjustmentReason = "Aniversário";
        await bill.ApplyAdjustmentCommand.ExecuteAsync(null);
        Assert.Equal(440, bill.Bill.BillDiscountCents);

        // Cash with change, part of it refunded.
        bill.SelectedMethod = bill.Methods.First(m => m.Code == "CASH");
        bill.AmountText = "50,00";
        // 100 tendered against 50,00 charged gives the asserted change of 50,00.
        bill.TenderedText = "100";
        await bill.RegisterPaymentCommand.ExecuteAsync(null);
        Assert.Equal("Troco: R$ 50,00", bill.LastChangeText);
        bill.Payments.Single().RefundCommand!.Execute(null);
        bill.RefundAmountText = "10,00";
        bill.RefundReason = "Lançado a mais";
        await bill.ConfirmRefundCommand.ExecuteAsync(null);
        Assert.Equal("Estorno de R$ 10,00 registrado.", bill.InfoMessage);
        // Read after the refund, so the split below is checked against the server's own figure
        // rather than a computed one.
        var balance = bill.Bill.BalanceCents;

        // The rest in two equal parts: one on the card terminal, one by Pix QR.
        bill.SplitMode = "EQUAL";
        bill.SplitSharesInput = 2;
        await bill.ApplySplitCommand.ExecuteAsync(null);
        Assert.Equal(balance, bill.Parts.Sum(p => p.BalanceCents));
        bill.SelectedPart = bill.Parts[0];
        bill.SelectedMethod = bill.Methods.First(m => m.Code == "CREDIT");
        await bill.ChargeTerminalCommand.ExecuteAsync(null);
        Assert.True(bill.HasActiveCharge, bill.ErrorMessage);
        // Reloads the bill every 100 ms, up to 100 times (about 10 seconds), until the terminal
        // charge is no longer active.
        for (var i = 0; i < 100 && bill.HasActiveCharge; i++)
        {
            await Task.Delay(100);
            await bill.LoadAsync();
        }
        Assert.Contains("aprovado na maquininha", bill.InfoMessage);

        // After the card part settles, exactly one part must still be open; Single fails
        // otherwise.
        bill.SelectedPart = bill.Parts.Single(p => !p.Settled);
        bill.SelectedMethod = bill.Methods.First(m => m.Code == "PIX");
        await bill.ShowPixQrCommand.ExecuteAsync(null);
        Assert.True(bill.ActiveCharge?.IsPix, bill.ErrorMessage);
        await bill.ConfirmChargeCommand.ExecuteAsync(null);
        Assert.True(bill.IsSettled, bill.ErrorMessage);

        // Reopening is offered only after close. Closing sends the shell back to the floor while
        // this page object is still held, so LoadAsync refreshes it before reopening.
        Assert.False(bill.IsReopenAvailable);
        await bill.CloseBillCommand.ExecuteAsync(null);
        Assert.IsType<FloorViewModel>(shell.CurrentPage);
        Assert.Equal("CLOSED", bill.Bill.Status);
        await bill.LoadAsync();
        Assert.True(bill.IsReopenAvailable);
        bill.ReopenReason = "Faltou lançar a sobremesa";
        await bill.ReopenCommand.ExecuteAsync(null);
        Assert.Equal("Atendimento e conta reabertos.", bill.InfoMessage);
        Assert.True(bill.IsOpen);
        Assert.Equal("Conta pedida", bill.SessionStatusText);
    });
}
