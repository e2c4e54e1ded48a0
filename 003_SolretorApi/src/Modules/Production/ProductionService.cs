/*
 * Drives a kitchen display board for the active restaurant unit: it lists tickets still on the
 * board, sums today's ordered quantities by local hour, and moves tickets and their order items
 * through preparation, ready and delivered. Each state change runs inside unitOfWork.RunAsync,
 * loads a tracked entity and checks it against the current tenant's organization and unit, then
 * sets statuses with timestamps from the injected TimeProvider. After saving, it asks OrderService
 * to recalculate and publish the order. Reads share ToResponsesAsync, which batches the item,
 * modifier, order, session, table and station lookups into response objects.
 */
using Solretor.Api.Infrastructure;
using Solretor.Api.Modules.Ordering;
using Solretor.Api.Modules.Restaurant;
using Solretor.Api.Modules.Service;
using Solretor.Api.Shared;
using Solretor.Contracts;
using Solretor.ServiceDefaults;
using Microsoft.EntityFrameworkCore;

namespace Solretor.Api.Modules.Production;

// O quadro KDS (D03).
// A cozinha marca o ticket e os itens dele como em preparo e prontos; a entrega ao
// cliente (DELIVERED) é uma ação à parte, feita pelo garçom na mesa.
// Item cancelado fica FORA do ticket.
public sealed class ProductionService(
    MesaDbContext db, TenantContext tenant, UnitOfWork unitOfWork,
    OrderService orders, OutboxWriter outbox, TimeProvider time)
{
    // Tickets ainda no quadro da unidade ativa, opcionalmente só os de uma estação.
    public async Task<IReadOnlyList<TicketResponse>> ListOpenTicketsAsync(Guid? stationId, CancellationToken ct)
    {
        var unitId = tenant.UnitId;
        // A requested station must exist and belong to the active unit; otherwise this throws
        // before any ticket is read.
        if (stationId is { } requested)
        {
            var station = await db.ProductionStations.AsNoTracking().FirstOrDefaultAsync(s => s.Id == requested, ct)
                          ?? throw NotFoundException.Of("Estação de produção", requested);
            tenant.RequireSameUnit(station.RestaurantUnitId);
        }

        // Only cancelled tickets are dropped here. Ready tickets are filtered later in memory by
        // OnTheBoard, because that check depends on item statuses, which only exist once responses
        // are built.
        var tickets = await db.ProductionTickets.AsNoTracking()
            .Where(t => t.RestaurantUnitId == unitId
                        && t.Status != ProductionTicketStatus.Cancelled
                        && (stationId == null || t.ProductionStationId == stationId))
            .OrderBy(t => t.CreatedAt)
            .ToListAsync(ct);

        var responses = await ToResponsesAsync(tickets, ct);
        return responses.Where(OnTheBoard).ToList();
    }

    // Resumo do dia da unidade ativa: itens pedidos desde o início do dia local, por hora.
    public async Task<ProductionSummaryResponse> SummaryAsync(CancellationToken ct)
    {
        var unitId = tenant.UnitId;
        // FirstAsync throws if the active unit row is missing, and FindSystemTimeZoneById throws
        // if the stored Timezone id is unknown to the host.
        var unit = await db.RestaurantUnits.AsNoTracking().FirstAsync(u => u.Id == unitId, ct);
        var now = time.GetUtcNow();
        var zone = TimeZoneInfo.FindSystemTimeZoneById(unit.Timezone);
        var startOfDay = StartOfLocalDay(now, zone);

        // Cancelled items are excluded. Totals below add up Quantity, not rows, so one item with
        // quantity 3 counts as 3.
        var rows = await db.OrderItems.AsNoTracking()
            .Where(i => i.RestaurantUnitId == unitId && i.CreatedAt >= startOfDay
                        && i.Status != OrderStatus.Cancelled)
            .Select(i => new { i.CreatedAt, i.Quantity })
            .ToListAsync(ct);

        // Each UTC CreatedAt is converted to the unit's zone, so buckets are local hours 0 to 23.
        var byHour = rows
            .GroupBy(row => TimeZoneInfo.ConvertTime(row.CreatedAt, zone).Hour)
            .Select(group => new { Hour = group.Key, Items = group.Sum(row => row.Quantity) })
            .ToList();

        // The peak is the hour with the largest total; ties go to the earliest hour. For example,
        // hour 12 with 8, hour 19 with 8 and hour 13 with 3 give peak hour 12 with 8. With no rows
        // the peak is null, giving a null hour, 0 items and a total of 0.
        var peak = byHour.OrderByDescending(bucket => bucket.Items).ThenBy(bucket => bucket.Hour).FirstOrDefault();

        return new ProductionSummaryResponse(
            peak?.Hour,
            peak?.Items ?? 0,
            rows.Sum(row => row.Quantity));
    }

    // Início do dia na zona da unidade, devolvido já em UTC — só serve de filtro.
    private static DateTimeOffset StartOfLocalDay(DateTimeOffset utcNow, TimeZoneInfo zone)
    {
        var local = TimeZoneInfo.ConvertTime(utcNow, zone).Date;
        // Kind is set to Unspecified because the DateTimeOffset constructor throws when a Utc or
        // Local kind disagrees with the offset given.
        var sinceMidnight = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
        // The offset is taken at local midnight itself. For example, with a zone at UTC-3, 02:00
        // UTC on day D is 23:00 on D-1 locally, so the filter starts at 03:00 UTC on D-1.
        return new DateTimeOffset(sinceMidnight, zone.GetUtcOffset(sinceMidnight)).ToUniversalTime();
    }

    // Um ticket fica no quadro enquanto não chegou a pronto ou ainda tem algum item
    // esperando a entrega ao cliente.
    private static bool OnTheBoard(TicketResponse ticket)
    {
        // Statuses are compared in wire form. Any ticket not READY stays, and cancelled tickets
        // never reach this point. A READY ticket leaves once every listed item, cancelled ones
        // excluded, is DELIVERED; a READY ticket with no items leaves at once.
        if (ticket.Status != "READY") return true;
        return ticket.Items.Any(i => i.Status != "DELIVERED");
    }

    /// <summary>A cozinha pegou o tiquete: ele (e os itens ainda enviados) vão para preparo.</summary>
    public Task<TicketResponse> StartAsync(Guid ticketId, CancellationToken ct) =>
        unitOfWork.RunAsync(async token =>
        {
            var ticket = await LoadTicketAsync(ticketId, token);
            if (ticket.Status == ProductionTicketStatus.Cancelled)
                throw new ConflictException("Ticket cancelado.");

            var now = time.GetUtcNow();
            // Only a pending ticket changes status and gets StartedAt. The item loop runs anyway,
            // so repeating the call still moves any item that is still submitted.
            if (ticket.Status == ProductionTicketStatus.Pending)
            {
                ticket.Status = ProductionTicketStatus.InPreparation;
                ticket.StartedAt = now;
            }

            // ItemsOfAsync returns tracked entities, so these assignments are persisted by the
            // save in AfterItemChangeAsync.
            foreach (var item in await ItemsOfAsync(ticket.Id, token))
                if (item.Status == OrderStatus.Submitted)
                {
                    item.Status = OrderStatus.InPreparation;
                    item.PreparationStartedAt = now;
                }

            // Itens alterados -> o pedido e as mesas acompanham na mesma hora.
            await AfterItemChangeAsync(ticket, "production_ticket.started", token);
            // The response is built after saving, so its queries see the new item statuses.
            return (await ToResponsesAsync([ticket], token))[0];
        }, ct);

    /// <summary>Pratos do tiquete prontos: todos marcados como READY (os já entregues/cancelados ficam de fora).</summary>
    public Task<TicketResponse> CompleteAsync(Guid ticketId, CancellationToken ct) =>
        unitOfWork.RunAsync(async token =>
        {
            var ticket = await LoadTicketAsync(ticketId, token);
            if (ticket.Status == ProductionTicketStatus.Cancelled)
                throw new ConflictException("Ticket cancelado.");

            var now = time.GetUtcNow();
            // Completion is allowed from any non-cancelled status, including straight from
            // pending. Repeating it on a ready ticket overwrites CompletedAt with the new time.
            ticket.Status = ProductionTicketStatus.Ready;
            ticket.CompletedAt = now;
            // A ticket never started gets StartedAt equal to CompletedAt, so it never ends up
            // ready without a start time.
            ticket.StartedAt ??= now;

            // Item já entregue (ou cancelado) fica como está: entregue já passou de pronto,
            // não se volta atrás.
            foreach (var item in await ItemsOfAsync(ticket.Id, token))
                if (item.Status is OrderStatus.Submitted or OrderStatus.InPreparation)
                {
                    item.Status = OrderStatus.Ready;
                    item.ReadyAt = now;
                }

            await AfterItemChangeAsync(ticket, "production_ticket.ready", token);
            // The counter grows on every call that reaches this point, repeats included.
            Telemetry.TicketsCompleted.Add(1);
            return (await ToResponsesAsync([ticket], token))[0];
        }, ct);

    /// <summary>
    /// O garçom entregou o item na mesa: READY -> DELIVERED. Se a unidade não usa o quadro
    /// da cozinha, as regras de status decidem de onde o item pode ser entregue.
    /// </summary>
    public Task DeliverItemAsync(Guid orderItemId, CancellationToken ct) =>
        unitOfWork.RunAsync(async token =>
        {
            var item = await db.OrderItems.FirstOrDefaultAsync(i => i.Id == orderItemId, token)
                       ?? throw NotFoundException.Of("Item do pedido", orderItemId);
            // Both checks run before any status is read or changed, so an item from another
            // organization or unit is rejected untouched.
            tenant.RequireSameOrganization(item.OrganizationId);
            tenant.RequireSameUnit(item.RestaurantUnitId);

            var order = await orders.LoadAsync(item.OrderId, token);
            // Whether the unit uses the kitchen board comes from its KitchenNotice setting.
            // OrderStatusRules then decides which current item statuses allow delivery.
            var hasBoard = KitchenNotices.HasBoard(
                await db.RestaurantUnits
                    .Where(u => u.Id == tenant.UnitId).Select(u => u.KitchenNotice).FirstAsync(token));
            if (!OrderStatusRules.CanDeliverFrom(item.Status, hasBoard))
                throw new ConflictException($"Item não pode ser entregue a partir de {item.Status.ToWire()}.");

            item.Status = OrderStatus.Delivered;
            item.DeliveredAt = time.GetUtcNow();

            // O entregue também pode ser o último item pendente do pedido.
            await db.SaveChangesAsync(token);
            // Saving first lets a recalculation that reads the database see this item as
            // delivered.
            await orders.RecalculateStatusAsync(order, token);

            // Avisa quem acompanha o pedido de que mais um item foi entregue.
            orders.Publish(order, "order.item_delivered");

            // The lambda returns a value for RunAsync; the public method exposes it only as a
            // plain Task.
            return true;
        }, ct);

    // Gravação + eventos do pedido após mudança de item.
    private async Task AfterItemChangeAsync(ProductionTicket ticket, string eventType, CancellationToken ct)
    {
        // This first save persists the ticket and item changes before the order is reloaded and
        // recalculated. The final save persists whatever the recalculation, outbox record and
        // publish left pending in the context.
        await db.SaveChangesAsync(ct);
        var order = await orders.LoadAsync(ticket.OrderId, ct);
        await orders.RecalculateStatusAsync(order, ct);

        // The payload carries the ticket status after the change, in wire form.
        outbox.Record(ticket.OrganizationId, ticket.RestaurantUnitId, "ProductionTicket", ticket.Id,
            eventType, new
            {
                ticketId = ticket.Id,
                orderId = ticket.OrderId,
                stationId = ticket.ProductionStationId,
                status = ticket.Status.ToWire()
            });

        orders.Publish(order, "order.updated");
        await db.SaveChangesAsync(ct);
    }

    private async Task<ProductionTicket> LoadTicketAsync(Guid ticketId, CancellationToken ct)
    {
        // The ticket is loaded with tracking so the status changes made by callers are saved.
        var ticket = await db.ProductionTickets.FirstOrDefaultAsync(t => t.Id == ticketId, ct)
                     ?? throw NotFoundException.Of("Ticket", ticketId);
        tenant.RequireSameOrganization(ticket.OrganizationId);
        tenant.RequireSameUnit(ticket.RestaurantUnitId);
        return ticket;
    }

    private async Task<List<OrderItem>> ItemsOfAsync(Guid ticketId, CancellationToken ct)
    {
        var links = db.ProductionTicketItems.Where(link => link.ProductionTicketId == ticketId);
        var items = db.OrderItems;

        // Items are reached through the ticket-item links, and cancelled items are left out, so
        // they are neither moved nor counted.
        return await links.Join(items, link => link.OrderItemId, item => item.Id,
                (link, item) => new { link, item })
            .Where(row => row.link.ProductionTicketId == ticketId && row.item.Status != OrderStatus.Cancelled)
            .Select(row => row.item)
            .ToListAsync(ct);
    }

    // Monta as respostas do KDS: itens, número do pedido, sessão e mesas.
    private async Task<List<TicketResponse>> ToResponsesAsync(IReadOnlyList<ProductionTicket> tickets, CancellationToken ct)
    {
        var ticketIds = tickets.Select(t => t.Id).ToList();
        // Several tickets of one order share a single order lookup.
        var orderIds = tickets.Select(t => t.OrderId).Distinct().ToList();

        // One query fetches the items of all requested tickets, oldest first, skipping cancelled
        // ones. This order is kept inside each ticket's item list.
        var itemsWithTickets = await (from link in db.ProductionTicketItems.AsNoTracking()
                join item in db.OrderItems.AsNoTracking() on link.OrderItemId equals item.Id
                where ticketIds.Contains(link.ProductionTicketId) && item.Status != OrderStatus.Cancelled
                orderby item.CreatedAt
                select new { link.ProductionTicketId, item })
            .ToListAsync(ct);

        var itemIds = itemsWithTickets.Select(i => i.item.Id).ToList();
        var modifiers = await db.OrderItemModifiers.AsNoTracking()
            .Where(m => itemIds.Contains(m.OrderItemId)).ToListAsync(ct);

        // An inner join: an order whose session row is missing drops out of the dictionary, and
        // its ticket then shows number 0, a null session code and no tables.
        var orderRows = await db.CustomerOrders.AsNoTracking()
            .Join(db.ServiceSessions.AsNoTracking(), order => order.ServiceSessionId, session => session.Id,
                (order, session) => new { order, session })
            .Where(row => orderIds.Contains(row.order.Id))
            .Select(row => new
            {
                row.order.Id,
                row.order.Number,
                row.order.ServiceSessionId,
                SessionCode = row.session.Code
            }).ToDictionaryAsync(o => o.Id, ct);

        var sessionIds = orderRows.Values.Select(o => o.ServiceSessionId).Distinct().ToList();
        // Only tables still attached to the session, with ReleasedAt null, are listed, in the
        // order they joined.
        var tables = await db.ServiceSessionTables.AsNoTracking()
            .Join(db.RestaurantTables.AsNoTracking(), link => link.RestaurantTableId, table => table.Id,
                (link, table) => new { link, table })
            .Where(row => sessionIds.Contains(row.link.ServiceSessionId) && row.link.ReleasedAt == null)
            .OrderBy(row => row.link.JoinedAt)
            .Select(row => new { row.link.ServiceSessionId, row.table.Code, row.table.Label })
            .ToListAsync(ct);
        var tablesBySession = tables.ToLookup(t => t.ServiceSessionId);

        // Maps station ids to codes; a station not found yields a null code in the response.
        var stations = await db.ProductionStations.AsNoTracking()
            .Where(s => tickets.Select(t => t.ProductionStationId).Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, s => s.Code, ct);

        var byTicket = itemsWithTickets.ToLookup(i => i.ProductionTicketId, i => i.item);
        var now = time.GetUtcNow();

        return tickets.Select(ticket =>
        {
            var order = orderRows.GetValueOrDefault(ticket.OrderId);
            // A lookup indexer returns an empty sequence for an absent key, so a session with no
            // tables gives empty lists.
            var orderTables = order is null ? [] : tablesBySession[order.ServiceSessionId].ToList();

            return new TicketResponse(
                ticket.Id, ticket.OrderId, order?.Number ?? 0, order?.SessionCode, ticket.ProductionStationId,
                stations.GetValueOrDefault(ticket.ProductionStationId),
                ticket.Status.ToWire(), ticket.CreatedAt, ticket.StartedAt, ticket.CompletedAt,
                (long)((ticket.CompletedAt ?? now) - ticket.CreatedAt).TotalSeconds,
                ticket.CompletedAt is { } completedAt ? (long)(now - completedAt).TotalSeconds : null,
                orderTables.Select(t => t.Code).ToList(),
                orderTables.Select(t => t.Label).ToList(),
                byTicket[ticket.Id].Select(item => new TicketItemResponse(
                    item.Id, item.ProductName, item.VariationName, item.Quantity, item.Notes,
                    item.Status.ToWire(),
                    modifiers.Where(m => m.OrderItemId == item.Id)
                        .Select(m => $"{m.GroupName}: {m.OptionName}").ToList())).ToList());
        }).ToList();
    }
}
