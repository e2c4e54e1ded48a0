/*
 * Runs a customer order through its life inside a service session: a draft is created and edited,
 * then sent to kitchen stations, and items can be moved between tabs or cancelled. Each public
 * change runs its work through unitOfWork. It loads the order with tenant checks in LoadAsync,
 * changes tracked entities, records an outbox event through Publish and saves, then reads the
 * response back from the database in ToResponseAsync. Submission marks draft items Submitted and
 * creates production tickets, print jobs or both for each station, according to the unit's kitchen
 * notice setting. It then consumes stock and derives the order status again from its items.
 * Cancelling items or the order reverses stock for submitted items before marking them cancelled.
 */
using System.Diagnostics;
using Microsoft.EntityFrameworkCore;
using Solretor.Api.Infrastructure;
using Solretor.Api.Modules.Menu;
using Solretor.Api.Modules.Printing;
using Solretor.Api.Modules.Production;
using Solretor.Api.Modules.Restaurant;
using Solretor.Api.Modules.Service;
using Solretor.Api.Modules.Stock;
using Solretor.Api.Shared;
using Solretor.Contracts;
using Solretor.ServiceDefaults;

namespace Solretor.Api.Modules.Ordering;

public sealed class OrderService
{
    /// <summary>
    /// Aggregate type name used in outbox events, audit records and print jobs that point at the
    /// order itself rather than at a production ticket.
    /// </summary>
    public const string Aggregate = "CustomerOrder";

    private readonly MesaDbContext db;
    private readonly TenantContext tenant;
    private readonly UnitOfWork unitOfWork;
    private readonly UnitSequences sequences;
    private readonly ServiceSessionService sessions;
    private readonly MenuCatalog catalog;
    private readonly OutboxWriter outbox;
    private readonly AuditWriter audit;
    private readonly PrintQueue printQueue;
    private readonly StockService stock;
    private readonly TimeProvider time;

    public OrderService(MesaDbContext db, TenantContext tenant, UnitOfWork unitOfWork, UnitSequences sequences, ServiceSessionService sessions, MenuCatalog catalog, OutboxWriter outbox, AuditWriter audit, PrintQueue printQueue, StockService stock, TimeProvider time)
    {
        (this.db, this.tenant, this.unitOfWork, this.sequences, this.sessions, this.catalog, this.outbox, this.audit, this.printQueue, this.stock, this.time) = (db, tenant, unitOfWork, sequences, sessions, catalog, outbox, audit, printQueue, stock, time);
    }

    /// <summary>
    /// ServiceSessionId is required: the ! before Value only silences the compiler, so a request
    /// without a session id throws InvalidOperationException before any work is done.
    /// </summary>
    public Task<OrderResponse> CreateDraftAsync(CreateOrderRequest request, CancellationToken ct) => unitOfWork.RunAsync(async token =>
    {
        // O pedido é de uma sessão de atendimento aberta. Sem comanda indicada,
        // fica com a primeira comanda da sessão, se houver.
        var session = await sessions.LoadLiveAsync(request.ServiceSessionId!.Value, token);
        // The session's tabs are loaded once and used both for the order's tab and for each item's
        // tab, so every tab given must belong to this session.
        var tabs = await sessions.TabsAsync(session.Id, token);

        var order = new CustomerOrder
        {
            Id = Guid.CreateVersion7(),
            OrganizationId = session.OrganizationId,
            RestaurantUnitId = session.RestaurantUnitId,
            ServiceSessionId = session.Id,
            TabId = ResolveTab(tabs, request.TabId),
            Number = await sequences.NextAsync(session.RestaurantUnitId, "customer_order", token),
            Notes = request.Notes,
            CreatedByUserId = tenant.UserId,
            CreatedAt = time.GetUtcNow()
        };

        // The order and every item added below are only tracked here; the single SaveChangesAsync
        // after Publish writes them together.
        db.CustomerOrders.Add(order);

        // A null Items list creates an empty draft; items added later go through AddItemAsync.
        foreach (var item in request.Items ?? Array.Empty<AddItemRequest>())
        {
            await AddItemInternalAsync(order, tabs, item, token);
        }

        Publish(order, "order.created");
        await db.SaveChangesAsync(token);
        // Saving must come before ToResponseAsync, which reads items with AsNoTracking queries and
        // so sees only rows already written to the database.
        return await ToResponseAsync(order, token);
    }, ct);

    public Task<OrderResponse> AddItemAsync(Guid orderId, AddItemRequest request, CancellationToken ct) => unitOfWork.RunAsync(async token =>
    {
        // An item may be added only while the order is Draft. An item without TabId falls back to
        // the order's tab, then to the session's first tab.
        var order = await LoadDraftAsync(orderId, token);
        var session = await sessions.LoadLiveAsync(order.ServiceSessionId, token);
        var tabs = await sessions.TabsAsync(session.Id, token);
        await AddItemInternalAsync(order, tabs, request, token);
        Publish(order, "order.updated");
        await db.SaveChangesAsync(token);
        return await ToResponseAsync(order, token);
    }, ct);

    public Task<OrderResponse> UpdateItemAsync(Guid orderId, Guid itemId, UpdateItemRequest request, CancellationToken ct) => unitOfWork.RunAsync(async token =>
    {
        var order = await LoadDraftAsync(orderId, token);
        var item = await LoadItemAsync(order, itemId, token);

        // The order and the item are checked separately because items carry their own status.
        if (item.Status != OrderStatus.Draft)
        {
            throw new ConflictException("Só um item em rascunho pode ser editado.");
        }

        // The unit and modifier prices stay as captured from the menu when the item was added.
        // Only quantity and notes change, and the total is recalculated afterwards.
        item.Quantity = request.Quantity;
        item.Notes = request.Notes;
        item.RecalculateTotal();

        Publish(order, "order.updated");
        await db.SaveChangesAsync(token);
        return await ToResponseAsync(order, token);
    }, ct);

    public Task<OrderResponse> RemoveItemAsync(Guid orderId, Guid itemId, CancellationToken ct) => unitOfWork.RunAsync(async token =>
    {
        var order = await LoadDraftAsync(orderId, token);
        var item = await LoadItemAsync(order, itemId, token);

        if (item.Status != OrderStatus.Draft)
        {
            throw new ConflictException("Só um item em rascunho pode ser removido; cancele-o.");
        }

        // The item's modifier rows are removed together with it, so no row is left pointing at a
        // deleted OrderItemId.
        db.OrderItemModifiers.RemoveRange(await db.OrderItemModifiers.Where(m => m.OrderItemId == item.Id).ToListAsync(token));
        db.OrderItems.Remove(item);

        Publish(order, "order.updated");
        await db.SaveChangesAsync(token);
        return await ToResponseAsync(order, token);
    }, ct);

    /// <summary>
    /// Unlike the other changes, submission goes through RunIdempotentAsync with the caller's key,
    /// route template and order id, and SubmitCoreAsync is the work handed to it. The elapsed time
    /// of the whole call is recorded.
    /// </summary>
    public async Task<OrderResponse> SubmitAsync(Guid orderId, string idempotencyKey, CancellationToken ct)
    {
        async Task<OrderResponse> SubmitCoreAsync(CancellationToken token)
        {
            var order = await LoadAsync(orderId, token);
            // Any order that is not Cancelled can be submitted again. Only items still in Draft
            // are sent, so items added after an earlier submission go out in a new round.
            if (order.Status == OrderStatus.Cancelled)
            {
                throw new ConflictException("Pedido cancelado não pode ser enviado.");
            }

            // Drafts are read in CreatedAt order, which sets the item order on tickets and printed
            // lists.
            var drafts = await db.OrderItems.Where(i => i.OrderId == order.Id && i.Status == OrderStatus.Draft).OrderBy(i => i.CreatedAt).ToListAsync(token);
            // With no draft items, no status change, event, stock movement or telemetry happens,
            // and the current state is returned as is.
            if (drafts.Count == 0)
            {
                return await ToResponseAsync(order, token);
            }

            // One timestamp is shared by the items, new tickets, the print payload and the order's
            // SubmittedAt.
            var now = time.GetUtcNow();
            foreach (var item in drafts)
            {
                item.Status = OrderStatus.Submitted;
                item.SubmittedAt = now;
            }

            // Como a loja recebe os avisos de cozinha: ficha no monitor, impressão ou ambos.
            var kitchenNotice = await db.RestaurantUnits.Where(u => u.Id == order.RestaurantUnitId).Select(u => u.KitchenNotice).FirstAsync(token);
            var tables = await TableLabelsAsync(order.ServiceSessionId, token);

            // Números dos cartões físicos das comandas, para o aviso impresso.
            var cards = (await sessions.TabsAsync(order.ServiceSessionId, token))
                .Where(t => t.CardNumber != null)
                .ToDictionary(t => t.Id, t => t.CardNumber!.Value);

            var draftIds = drafts.Select(i => i.Id).ToList();
            // Modifiers for all the draft items are loaded in one query and grouped by item id.
            // The lookup yields an empty sequence for items that have none.
            var modifiers = (await db.OrderItemModifiers.AsNoTracking().Where(m => draftIds.Contains(m.OrderItemId)).ToListAsync(token)).ToLookup(m => m.OrderItemId);

            // Um aviso por estação de produção.
            foreach (var group in drafts.Where(i => i.ProductionStationId != null).GroupBy(i => i.ProductionStationId!.Value))
            {
                // Items without a production station are left out of this loop, so they get no
                // ticket and no print job, yet they are still Submitted and passed to stock. Print
                // jobs receive the station Code, which is null when no station row matches; it
                // then prints as an empty string.
                var stationName = await db.ProductionStations.Where(s => s.Id == group.Key).Select(s => s.Code).FirstOrDefaultAsync(token);
                // The ticket stays null when the unit has no board, so the print job then refers
                // to the order aggregate and the order id.
                ProductionTicket? ticket = null;

                if (KitchenNotices.HasBoard(kitchenNotice))
                {
                    // A ficha da estação é reaproveitada quando o pedido já tem uma.
                    ticket = await db.ProductionTickets.FirstOrDefaultAsync(t => t.OrderId == order.Id && t.ProductionStationId == group.Key, token);
                    // One ticket per order and station: a later submission to the same station
                    // adds items to the existing ticket.
                    if (ticket is null)
                    {
                        ticket = new ProductionTicket
                        {
                            Id = Guid.CreateVersion7(),
                            OrganizationId = order.OrganizationId,
                            RestaurantUnitId = order.RestaurantUnitId,
                            ProductionStationId = group.Key,
                            OrderId = order.Id,
                            CreatedAt = now
                        };
                        db.ProductionTickets.Add(ticket);
                    }

                    // Only the items submitted now are attached, so a reused ticket collects items
                    // across submissions.
                    foreach (var item in group)
                    {
                        db.ProductionTicketItems.Add(new ProductionTicketItem
                        {
                            Id = Guid.CreateVersion7(),
                            OrganizationId = order.OrganizationId,
                            ProductionTicketId = ticket.Id,
                            OrderItemId = item.Id
                        });
                    }

                    // Recorded for reused tickets as well, so a second submission to the same
                    // station emits production_ticket.created again with the same ticket id.
                    outbox.Record(order.OrganizationId, order.RestaurantUnitId, "ProductionTicket", ticket.Id, "production_ticket.created",
                        new { ProductionTicketId = ticket.Id, ProductionStationId = group.Key, OrderNumber = order.Number });
                }

                // This check does not depend on the board branch: with both settings, one station
                // gets a ticket and a print job.
                if (KitchenNotices.Prints(kitchenNotice))
                {
                    // Cards lists each distinct card number of the tabs this station's items use,
                    // sorted ascending. Items on tabs 12, 5 and 12 give [5, 12]. An item whose tab
                    // has no card prints Card as null.
                    await printQueue.EnqueueAsync(order.OrganizationId, order.RestaurantUnitId, PrintDocumentType.OrderTicket, stationName, ticket is null ? Aggregate : "ProductionTicket", ticket?.Id ?? order.Id,
                        new
                        {
                            OrderNumber = order.Number,
                            Station = stationName ?? "",
                            Tables = tables,
                            Cards = group.Where(i => i.TabId is { } tabId && cards.ContainsKey(tabId)).Select(i => cards[i.TabId!.Value]).Distinct().Order().ToList(),
                            SubmittedAt = now,
                            Items = group.Select(i => new
                            {
                                i.ProductName,
                                VariationName = i.VariationName ?? "",
                                i.Quantity,
                                Modifiers = modifiers[i.Id].Select(m => m.GroupName + ": " + m.OptionName).ToList(),
                                Notes = i.Notes ?? "",
                                Card = i.TabId is { } tabId && cards.TryGetValue(tabId, out var card) ? card : (int?)null
                            }).ToList()
                        }, token);
                }
            }

            order.SubmittedAt = now;
            // Stock is consumed only for the drafts just submitted.
            await stock.ConsumeAsync(order, drafts, token);
            // This first save writes the Submitted statuses, because RecalculateStatusAsync reads
            // item statuses from the database. The second save writes the derived status and the
            // event.
            await db.SaveChangesAsync(token);
            await RecalculateStatusAsync(order, token);
            // The event is published after the status is recalculated, so it carries the derived
            // status.
            Publish(order, "order.submitted");
            await db.SaveChangesAsync(token);

            // Counts the order once and each of its submitted draft items, and runs only when
            // there were drafts.
            Telemetry.OrdersSubmitted.Add(1);
            Telemetry.OrderItemsSubmitted.Add(drafts.Count);
            return await ToResponseAsync(order, token);
        }

        var started = Stopwatch.GetTimestamp();
        var response = await unitOfWork.RunIdempotentAsync("POST /api/v1/orders/{id}/submit", idempotencyKey, orderId, false, SubmitCoreAsync, ct);
        Telemetry.SubmitDuration.Record(Stopwatch.GetElapsedTime(started).TotalMilliseconds);
        return response;
    }

    public Task<OrderResponse> CancelItemAsync(Guid orderId, Guid itemId, string reason, CancellationToken ct) => unitOfWork.RunAsync(async token =>
    {
        var order = await LoadAsync(orderId, token);
        var item = await LoadItemAsync(order, itemId, token);

        // Every status except Delivered passes this check. An item that is already Cancelled
        // passes too and gets a new CancelledAt and reason.
        if (item.Status == OrderStatus.Delivered)
        {
            throw new ConflictException("Item entregue não pode ser cancelado.");
        }

        // The previous status is kept in wire form for the audit record.
        var before = item.Status.ToWire();

        // Item enviado também exige estorno reverso de estoque.
        if (item.Status == OrderStatus.Submitted)
        {
            await stock.ReverseAsync([item], token);
        }

        item.Status = OrderStatus.Cancelled;
        item.CancelledAt = time.GetUtcNow();
        item.CancelReason = reason;

        // The cancelled item is saved before the recalculation, which queries item statuses from
        // the database.
        await db.SaveChangesAsync(token);
        await RecalculateStatusAsync(order, token);
        // The audit record includes the item's total, so the cancelled amount stays visible;
        // ToResponseAsync leaves it out of the order total.
        audit.Record("CANCEL", "OrderItem", item.Id, reason, new { Status = before }, new { Status = item.Status.ToWire(), item.TotalPriceCents });
        Publish(order, "order.updated");
        await db.SaveChangesAsync(token);
        return await ToResponseAsync(order, token);
    }, ct);

    public Task<OrderResponse> MoveItemAsync(Guid orderId, Guid itemId, Guid tabId, CancellationToken ct) => unitOfWork.RunAsync(async token =>
    {
        var order = await LoadAsync(orderId, token);
        // The result is not used; the call serves only as a check on the order's session.
        await sessions.LoadLiveAsync(order.ServiceSessionId, token);
        var item = await LoadItemAsync(order, itemId, token);
        var tab = await sessions.LoadTabAsync(tabId, token);

        // A comanda de destino precisa ser do mesmo atendimento.
        if (tab.ServiceSessionId != order.ServiceSessionId)
        {
            throw new BusinessRuleException("tab_of_another_session", "A comanda de destino é de outro atendimento.");
        }

        // Moving an item to the tab it already has does nothing: no audit, no event and no save.
        // When the item had no tab, the audit records null as the old value.
        if (tab.Id != item.TabId)
        {
            var before = item.TabId;
            item.TabId = tab.Id;
            audit.Record("TRANSFER", "OrderItem", item.Id, "move item between tabs", before is null ? null : new { TabId = before }, new { TabId = tab.Id });
            Publish(order, "order.updated");
            await db.SaveChangesAsync(token);
        }

        return await ToResponseAsync(order, token);
    }, ct);

    public Task<OrderResponse> CancelOrderAsync(Guid orderId, string reason, CancellationToken ct) => unitOfWork.RunAsync(async token =>
    {
        var order = await LoadAsync(orderId, token);

        // Retry da chamada nunca grava de novo: pedido já cancelado volta como está.
        if (order.Status == OrderStatus.Cancelled)
        {
            return await ToResponseAsync(order, token);
        }

        var now = time.GetUtcNow();
        // All of the order's items are loaded, including Delivered and Cancelled ones, which the
        // loop below leaves untouched.
        var items = await db.OrderItems.Where(i => i.OrderId == order.Id).ToListAsync(token);

        // Os itens enviados pedem estorno reverso de estoque; quem já saiu
        // entregue fica como está.
        await stock.ReverseAsync(items.Where(i => i.Status == OrderStatus.Submitted).ToList(), token);

        // Draft and Submitted items, and any other status except Delivered and Cancelled, become
        // Cancelled with the shared timestamp and reason.
        foreach (var item in items)
        {
            if (item.Status is not (OrderStatus.Delivered or OrderStatus.Cancelled))
            {
                item.Status = OrderStatus.Cancelled;
                item.CancelledAt = now;
                item.CancelReason = reason;
            }
        }

        // As fichas de cozinha de um pedido cancelado são canceladas; ficha já
        // pronta fica como está.
        foreach (var ticket in await db.ProductionTickets.Where(t => t.OrderId == order.Id).ToListAsync(token))
        {
            if (ticket.Status != ProductionTicketStatus.Ready)
            {
                ticket.Status = ProductionTicketStatus.Cancelled;
            }
        }

        // The order is set to Cancelled directly rather than through RecalculateStatusAsync, so it
        // is Cancelled even when some items stay Delivered. Because no recalculation depends on
        // saved rows, one save is enough.
        var before = order.Status.ToWire();
        order.Status = OrderStatus.Cancelled;
        order.CancelledAt = now;
        order.CancelReason = reason;

        audit.Record("CANCEL", Aggregate, order.Id, reason, new { Status = before }, new { Status = order.Status.ToWire() });
        Publish(order, "order.cancelled");
        await db.SaveChangesAsync(token);
        return await ToResponseAsync(order, token);
    }, ct);

    public async Task<IReadOnlyList<OrderResponse>> ListBySessionAsync(Guid sessionId, CancellationToken ct)
    {
        // Validado dentro do escopo do tenant — sessão de outra loja não vaza
        // os pedidos dela.
        var session = await sessions.LoadAsync(sessionId, ct);

        // Orders come in Number order, and each response runs its own item, modifier and station
        // queries, so the number of queries grows with the number of orders.
        var orders = await db.CustomerOrders.AsNoTracking().Where(o => o.ServiceSessionId == session.Id).OrderBy(o => o.Number).ToListAsync(ct);
        var responses = new List<OrderResponse>(orders.Count);
        foreach (var order in orders)
        {
            responses.Add(await ToResponseAsync(order, ct));
        }
        return responses;
    }

    public async Task<OrderResponse> GetAsync(Guid orderId, CancellationToken ct)
    {
        var order = await LoadAsync(orderId, ct);
        return await ToResponseAsync(order, ct);
    }

    public async Task<CustomerOrder> LoadAsync(Guid orderId, CancellationToken ct)
    {
        // The order is found by id alone, then its organization and unit are passed to the
        // tenant's checks before it is returned to any caller.
        var order = await db.CustomerOrders.FirstOrDefaultAsync(o => o.Id == orderId, ct) ?? throw NotFoundException.Of("Pedido", orderId);
        tenant.RequireSameOrganization(order.OrganizationId);
        tenant.RequireSameUnit(order.RestaurantUnitId);
        return order;
    }

    public async Task RecalculateStatusAsync(CustomerOrder order, CancellationToken ct)
    {
        // Statuses are read from the database, so pending item changes must be saved first. When
        // Derive returns null, the order keeps its current status.
        var statuses = await db.OrderItems.Where(i => i.OrderId == order.Id).Select(i => i.Status).ToListAsync(ct);
        if (OrderStatusRules.Derive(statuses) is { } derived)
        {
            order.Status = derived;
        }
    }

    /// <summary>
    /// The payload is the order's id, number, session and current status in wire form, so call it
    /// after any status change that the event should reflect.
    /// </summary>
    public void Publish(CustomerOrder order, string eventType) => outbox.Record(
        order.OrganizationId, order.RestaurantUnitId, Aggregate, order.Id, eventType,
        new { order.Id, order.Number, order.ServiceSessionId, Status = order.Status.ToWire() });

    /// <summary>
    /// ProductId is required, because the ! before Value makes a missing id throw. The item's tab
    /// is the requested one, else the order's, else the session's first tab.
    /// </summary>
    private async Task AddItemInternalAsync(CustomerOrder order, IReadOnlyList<Tab> tabs, AddItemRequest request, CancellationToken ct)
    {
        // Nomes e preços vêm do cardápio, nunca do pedido recebido.
        var pricedSelection = await catalog.PriceAsync(request.ProductId!.Value, request.ProductVariationId, request.ModifierOptionIds, ct);
        var item = new OrderItem
        {
            Id = Guid.CreateVersion7(),
            OrganizationId = order.OrganizationId,
            RestaurantUnitId = order.RestaurantUnitId,
            OrderId = order.Id,
            TabId = ResolveTab(tabs, request.TabId ?? order.TabId),
            ProductId = pricedSelection.ProductId,
            ProductVariationId = pricedSelection.VariationId,
            ProductionStationId = pricedSelection.ProductionStationId,
            Quantity = request.Quantity,
            ProductName = pricedSelection.ProductName,
            VariationName = pricedSelection.VariationName,
            UnitPriceCents = pricedSelection.UnitPriceCents,
            ModifiersPriceCents = pricedSelection.ModifiersPriceCents,
            Notes = request.Notes,
            CreatedAt = time.GetUtcNow()
        };

        // The total is computed from the menu-derived prices before the item is tracked.
        item.RecalculateTotal();
        db.OrderItems.Add(item);

        // One modifier row is stored per priced option, copying its group name, option name and
        // price delta, so later menu changes do not alter the item.
        foreach (var group in pricedSelection.Modifiers)
        {
            var modifier = new OrderItemModifier
            {
                Id = Guid.CreateVersion7(),
                OrganizationId = order.OrganizationId,
                OrderItemId = item.Id,
                ModifierOptionId = group.OptionId,
                GroupName = group.GroupName,
                OptionName = group.OptionName,
                PriceDeltaCents = group.PriceDeltaCents
            };
            db.OrderItemModifiers.Add(modifier);
        }
    }

    /// <summary>
    /// With tabs [A, B]: null gives A, B gives B, an unknown id throws, and null with no tabs gives
    /// null.
    /// </summary>
    private static Guid? ResolveTab(IReadOnlyList<Tab> tabs, Guid? tabId)
    {
        if (tabId is null)
        {
            return tabs.Count == 0 ? null : tabs[0].Id;
        }

        var chosen = tabs.FirstOrDefault(t => t.Id == tabId);
        return chosen?.Id ?? throw new BusinessRuleException("A comanda não pertence a este atendimento.");
    }

    private async Task<CustomerOrder> LoadDraftAsync(Guid orderId, CancellationToken ct)
    {
        var order = await LoadAsync(orderId, ct);

        if (order.Status != OrderStatus.Draft)
        {
            throw new ConflictException("order_not_draft", "O pedido não é mais rascunho: " + order.Status.ToWire());
        }

        return order;
    }

    private async Task<OrderItem> LoadItemAsync(CustomerOrder order, Guid itemId, CancellationToken ct)
    {
        var item = await db.OrderItems.FirstOrDefaultAsync(i => i.Id == itemId, ct);
        // An item of another order is reported as not found, the same as a missing one.
        return item is null || item.OrderId != order.Id ? throw NotFoundException.Of("Item do pedido", itemId) : item;
    }

    /// <summary>
    /// Reads only saved rows through AsNoTracking queries, so callers must save before building the
    /// response.
    /// </summary>
    public async Task<OrderResponse> ToResponseAsync(CustomerOrder order, CancellationToken ct)
    {
        var items = await db.OrderItems.AsNoTracking().Where(i => i.OrderId == order.Id).OrderBy(i => i.CreatedAt).ToListAsync(ct);
        var itemIds = items.Select(i => i.Id).ToList();

        var modifiers = (await db.OrderItemModifiers.AsNoTracking().Where(m => itemIds.Contains(m.OrderItemId)).ToListAsync(ct)).ToLookup(m => m.OrderItemId);
        var stationIds = items.Where(i => i.ProductionStationId != null).Select(i => i.ProductionStationId!.Value).Distinct().ToList();
        // The station query is skipped when no item has a station. Responses show the station
        // Name, while print jobs use the Code.
        var stations = stationIds.Count == 0 ? new Dictionary<Guid, string>() : await db.ProductionStations.AsNoTracking().Where(s => stationIds.Contains(s.Id)).ToDictionaryAsync(s => s.Id, s => s.Name, ct);

        Money total = Money.Zero;
        // Cancelled items are left out of the total. Items of 1500, 2000 (cancelled) and 800 cents
        // give 2300.
        foreach (var item in items.Where(i => i.Status != OrderStatus.Cancelled))
        {
            total = total.Plus(Money.OfCents(item.TotalPriceCents));
        }

        return new OrderResponse(order.Id, order.Number, order.ServiceSessionId, order.TabId, order.Status.ToWire(), order.Notes, order.CreatedAt, order.SubmittedAt, total.Cents,
            items.Select(i => new OrderItemResponse(i.Id, i.ProductId, i.ProductName, i.VariationName, i.TabId, i.ProductionStationId, i.ProductionStationId is { } sid ? stations.GetValueOrDefault(sid) : null, i.Quantity, i.UnitPriceCents, i.ModifiersPriceCents, i.TotalPriceCents, i.Status.ToWire(), i.Notes, i.SubmittedAt, i.PreparationStartedAt, i.ReadyAt, i.DeliveredAt,
                modifiers[i.Id].Select(m => new ItemModifierResponse(m.GroupName, m.OptionName, m.PriceDeltaCents)).ToList())).ToList());
    }

    /// <summary>
    /// Tables with ReleasedAt set are left out, so the printed list holds only the tables still
    /// joined to the session.
    /// </summary>
    private async Task<List<string>> TableLabelsAsync(Guid serviceSessionId, CancellationToken ct)
    {
        // Mesas ainda ligadas ao atendimento, na ordem em que entraram.
        return await (from link in db.ServiceSessionTables.AsNoTracking()
                      join table in db.RestaurantTables.AsNoTracking() on link.RestaurantTableId equals table.Id
                      where link.ServiceSessionId == serviceSessionId && link.ReleasedAt == null
                      orderby link.JoinedAt
                      select table.Label).ToListAsync(ct);
    }
}
