/*
 * Drives floor levels, areas, tables, production stations and the floor plan through the HTTP API
 * as a signed-in owner, then checks the stored results and the refusal codes. The tests of this
 * class share one ServerFixture. Each test therefore creates its own floors, areas and tables, and
 * filters results by their ids, codes or areas rather than expecting an empty database. The
 * floor-plan tests follow the draft cycle: a draft is saved with PUT and read back. It is then
 * discarded with DELETE or published with POST, and only the published plan reaches the layout and
 * the table map.
 */
using System.Net;
using System.Net.Http.Json;
using Solretor.Contracts;

namespace Solretor.Tests.Server;

public class FloorTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task The_owner_creates_and_edits_floors_areas_tables_and_stations()
    {
        var owner = await server.SignInAsync();
        // The floor is created with only a name, then renamed and given display order 5 in one
        // PUT. The list must also hold a floor named Térreo that this test never created.
        var upstairs = await owner.PostAsJsonAsync("api/v1/floor-levels", new FloorLevelRequest("Mezanino")).Ok<FloorLevelResponse>();
        var renamed = await owner.PutAsJsonAsync($"api/v1/floor-levels/{upstairs.Id}", new FloorLevelRequest("Primeiro andar", 5)).Ok<FloorLevelResponse>();
        Assert.Equal(("Primeiro andar", 5), (renamed.Name, renamed.DisplayOrder));
        var floors = (await owner.GetFromJsonAsync<List<FloorLevelResponse>>("api/v1/floor-levels"))!;
        Assert.Contains(floors, f => f.Name == "Térreo");
        Assert.Contains(floors, f => f.Id == upstairs.Id && f.Name == "Primeiro andar");

        // The area is created without a floor id, and the next assertion shows it lands on the
        // Térreo floor. The PUT then renames it and moves it to the new floor.
        var terrace = await owner.AreaAsync("Varanda");
        Assert.Equal(floors.Single(f => f.Name == "Térreo").Id, terrace.FloorLevelId);
        var moved = await owner.PutAsJsonAsync($"api/v1/areas/{terrace.Id}", new AreaRequest("Varanda coberta", 2, FloorLevelId: upstairs.Id)).Ok<AreaResponse>();
        Assert.Equal(("Varanda coberta", upstairs.Id), (moved.Name, moved.FloorLevelId));
        Assert.Contains(await owner.GetFromJsonAsync<List<AreaResponse>>("api/v1/areas") ?? [], a => a.Name == "Varanda coberta");

        // The code is sent padded with spaces and comes back trimmed to "V1". With no label or
        // seats given, the label copies the code and the seats default to 4.
        var table = await owner.PostAsJsonAsync("api/v1/tables", new TableRequest(terrace.Id, " V1 ")).Ok<TableResponse>();
        Assert.Equal(("V1", "V1", 4), (table.Code, table.Label, table.Seats));
        var edited = await owner.PutAsJsonAsync($"api/v1/tables/{table.Id}", new TableRequest(terrace.Id, "V1", "Varanda 1", 6, 1)).Ok<TableResponse>();
        Assert.Equal(("Varanda 1", 6), (edited.Label, edited.Seats));
        Assert.Contains(await owner.GetFromJsonAsync<List<TableResponse>>("api/v1/tables") ?? [], t => t.Id == table.Id && t.Label == "Varanda 1");

        // The station is expected as active in the list even though the request never set it.
        var grill = await owner.PostAsJsonAsync("api/v1/production-stations", new ProductionStationRequest("CHAPA", "Chapa")).Ok<ProductionStationResponse>();
        Assert.Contains(await owner.GetFromJsonAsync<List<ProductionStationResponse>>("api/v1/production-stations") ?? [],
            s => s.Id == grill.Id && s.Code == "CHAPA" && s.Active);
    }

    [Fact]
    public async Task A_floor_with_active_areas_and_a_table_in_service_stay_active()
    {
        var owner = await server.SignInAsync();
        // Deactivating a floor that still holds an active area is refused with floor_in_use, even
        // before any table is open.
        var floor = await owner.PostAsJsonAsync("api/v1/floor-levels", new FloorLevelRequest("Terraço")).Ok<FloorLevelResponse>();
        var area = await owner.AreaAsync("Deck", floor.Id);
        var table = await owner.TableAsync(area.Id, "D1");
        Assert.Equal("floor_in_use", (await owner.PutAsJsonAsync($"api/v1/floor-levels/{floor.Id}",
            new FloorLevelRequest("Terraço", Active: false)).RefusedWith(HttpStatusCode.UnprocessableEntity)).Code);

        // Opening a service at the table puts it in service, so deactivating the table is refused
        // with table_in_service, and deactivating its area with area_in_service.
        await owner.OpenAtAsync(table.Id);
        Assert.Equal("table_in_service", (await owner.PutAsJsonAsync($"api/v1/tables/{table.Id}",
            new TableRequest(area.Id, "D1", Active: false)).RefusedWith(HttpStatusCode.UnprocessableEntity)).Code);
        Assert.Equal("area_in_service", (await owner.PutAsJsonAsync($"api/v1/areas/{area.Id}",
            new AreaRequest("Deck", Active: false)).RefusedWith(HttpStatusCode.UnprocessableEntity)).Code);
    }

    [Fact]
    public async Task The_owner_drafts_and_publishes_the_floor_plan_and_the_map_shows_it()
    {
        var owner = await server.SignInAsync();
        var area = await owner.AreaAsync("Salão principal");
        var first = await owner.TableAsync(area.Id, "P1");
        var gone = await owner.TableAsync(area.Id, "P9");
        // Builds a placed table element for this area at the given x and y. A null id makes the
        // plan create the table, as P2 does below.
        TableElement Element(Guid? id, string code, int x, int y) => new(id, area.Id, code, "Mesa " + code, 4, TableShapes.Square, x, y, 72, 72, 0);
        var bar = new StructureElement("bar-1", StructureKinds.Bar, area.Id, 0, 0, 300, 40, 0, "Balcão");
        // P2 (new) sits left of P1 in the same row; P9 leaves the plan, the other areas' tables stay.
        var others = (await owner.GetFromJsonAsync<FloorPlanResponse>("api/v1/floor-plan"))!.Tables.Where(t => t.AreaId != area.Id);
        // Tables of other areas are copied in unchanged so the document covers the whole plan. P9
        // is omitted, and the bar structure is added.
        var document = new FloorPlanDocument([.. others, Element(first.Id, "P1", 300, 100), Element(null, "P2", 100, 110)], [bar]);

        var draft = await owner.PutAsJsonAsync("api/v1/floor-plan/draft", document).Ok<FloorPlanResponse>();
        Assert.True(draft.Draft);
        // The layout route still shows the published plan, so the drafted P2 is not in it.
        Assert.DoesNotContain((await owner.GetFromJsonAsync<FloorLayoutResponse>("api/v1/floor-plan/layout"))!.Tables, t => t.Code == "P2");
        // A table created after the draft joins it, unplaced; discarding the draft leaves the published plan.
        await owner.TableAsync(area.Id, "P3");
        var current = (await owner.GetFromJsonAsync<FloorPlanResponse>("api/v1/floor-plan"))!;
        Assert.True(current.Draft);
        Assert.Null(current.Tables.Single(t => t.Code == "P3").X);
        // current was read before the discard, so it still holds the drafted P1, P2 and bar plus
        // the unplaced P3. Publishing it next makes that content the live plan.
        Assert.False((await owner.DeleteAsync("api/v1/floor-plan/draft").Ok<FloorPlanResponse>()).Draft);

        var published = await owner.PostAsJsonAsync("api/v1/floor-plan/publish", new FloorPlanDocument(current.Tables, current.Structures)).Ok<FloorPlanResponse>();
        Assert.False(published.Draft);
        Assert.NotNull(published.PublishedAt);

        var layout = (await owner.GetFromJsonAsync<FloorLayoutResponse>("api/v1/floor-plan/layout"))!;
        // The order follows positions: P2 at x 100 is left of P1 at x 300 in the same row. P3 has
        // no position and comes last.
        Assert.Equal(["P2", "P1", "P3"], layout.Tables.Where(t => t.AreaId == area.Id).Select(t => t.Code));
        Assert.Equal("Balcão", Assert.Single(layout.Structures).Label);
        Assert.Contains(layout.Areas, a => a.Id == area.Id);

        var map = (await owner.GetFromJsonAsync<List<TableMapEntry>>("api/v1/tables/map"))!;
        // P9 was left out of the published plan and shows as inactive, while P1 is free, placed
        // and second in display order.
        Assert.Equal(TableStatuses.Inactive, map.Single(t => t.Id == gone.Id).Status);
        var p1 = map.Single(t => t.Id == first.Id);
        Assert.Equal((TableStatuses.Free, "Salão principal", true, 2), (p1.Status, p1.AreaName, p1.Placed, p1.DisplayOrder));
    }

    [Fact]
    public async Task A_plan_is_refused_with_repeated_codes_a_half_position_or_a_busy_table_left_out()
    {
        var owner = await server.SignInAsync();
        var area = await owner.AreaAsync("Jardim");
        var busy = await owner.TableAsync(area.Id, "J1");
        var other = await owner.TableAsync(area.Id, "J2");
        // By default every element is placed at 10, 10. Passing null for one coordinate gives a
        // half position.
        TableElement Element(Guid? id, string code, int? x = 10, int? y = 10) => new(id, area.Id, code, code, 2, TableShapes.Round, x, y, 56, 56, 0);

        // " J1" collides with J1 because codes are trimmed before they are compared.
        Assert.Equal("duplicated_table_code", (await owner.PutAsJsonAsync("api/v1/floor-plan/draft",
            new FloorPlanDocument([Element(busy.Id, "J1"), Element(null, " J1")], [])).RefusedWith(HttpStatusCode.UnprocessableEntity)).Code);
        Assert.Equal("incomplete_position", (await owner.PutAsJsonAsync("api/v1/floor-plan/draft",
            new FloorPlanDocument([Element(busy.Id, "J1", y: null)], [])).RefusedWith(HttpStatusCode.UnprocessableEntity)).Code);

        // Once J1 is open, a plan that leaves it out is refused with table_in_service.
        await owner.OpenAtAsync(busy.Id);
        Assert.Equal("table_in_service", (await owner.PostAsJsonAsync("api/v1/floor-plan/publish",
            new FloorPlanDocument([Element(other.Id, "J2")], [])).RefusedWith(HttpStatusCode.UnprocessableEntity)).Code);

        // Two tables may swap codes in one publish.
        var swapped = await owner.PostAsJsonAsync("api/v1/floor-plan/publish", new FloorPlanDocument(
            [.. (await owner.GetFromJsonAsync<FloorPlanResponse>("api/v1/floor-plan"))!.Tables
                .Where(t => t.AreaId != area.Id), Element(busy.Id, "J2", 10, 10), Element(other.Id, "J1", 100, 10)], [])).Ok<FloorPlanResponse>();
        // The swap is accepted because both codes change in the same publish. The open table is
        // listed as live, and the other table is not.
        Assert.Equal("J2", swapped.Tables.Single(t => t.TableId == busy.Id).Code);
        Assert.Contains(busy.Id, swapped.LiveTableIds);
        Assert.DoesNotContain(other.Id, swapped.LiveTableIds);
    }
}
