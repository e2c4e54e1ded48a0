/*
 * Drives the staff, membership and unit-settings HTTP routes end to end as the owner, a waiter and
 * a manager, checking each answer's fields or its refusal code and message. All tests in the class
 * share one ServerFixture, so people, units and settings created by one test stay in place for the
 * others. Assertions such as the exact unit list or the single owner membership depend on that
 * shared state. Each test signs in through the fixture, calls the routes in the order a real
 * session would, and checks the state the server reports back.
 */
using System.Net;
using System.Net.Http.Json;
using Solretor.Api.Modules.Identity;
using Solretor.Contracts;

namespace Solretor.Tests.Server;

public class PeopleAndUnitTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task The_owner_registers_a_waiter_and_manages_access_password_and_sessions()
    {
        var owner = await server.SignInAsync();
        var ana = await owner.PostAsJsonAsync("api/v1/people",
            new PersonRequest("Ana Souza", "ana", "senha-da-ana", RoleCodes.Waiter, "(11) 98888-7777")).Ok<PersonResponse>();
        // A new person given a role starts with FIXED access under that role code, with the login
        // stored as sent.
        Assert.Equal(("FIXED", "WAITER", "ana"), (ana.Access, ana.RoleCode, ana.Login));
        // An empty phone string is sent and the response carries a null phone, so a blank value
        // clears the field instead of storing an empty one.
        ana = await owner.PutAsJsonAsync($"api/v1/people/{ana.UserId}", new PersonUpdateRequest("Ana Souza Lima", "")).Ok<PersonResponse>();
        Assert.Equal(("Ana Souza Lima", null), (ana.DisplayName, ana.Phone));
        // The `?? []` turns a null body into an empty list, so the check fails as an assertion and
        // not with a null reference.
        Assert.Contains(await owner.GetFromJsonAsync<List<StaffMember>>("api/v1/staff/waiters") ?? [], w => w.UserId == ana.UserId);

        // Switching to TODAY access with the CASHIER role makes the grant time-limited:
        // AccessEndsAt must lie after now, and she drops out of the waiter list because her role
        // is no longer WAITER.
        var today = await owner.PutAsJsonAsync($"api/v1/people/{ana.UserId}/access", new AccessRequest("CASHIER", "TODAY")).Ok<PersonResponse>();
        Assert.Equal(("TODAY", "CASHIER"), (today.Access, today.RoleCode));
        Assert.True(today.AccessEndsAt > DateTimeOffset.UtcNow);
        // Signing her in here opens a session that the password change below has to end.
        var anaClient = await server.SignInAsync("ana", "senha-da-ana");
        Assert.DoesNotContain(await owner.GetFromJsonAsync<List<StaffMember>>("api/v1/staff/waiters") ?? [], w => w.UserId == ana.UserId);
        var fixedAgain = await owner.PutAsJsonAsync($"api/v1/people/{ana.UserId}/access", new AccessRequest("WAITER", "FIXED")).Ok<PersonResponse>();
        // Going back to FIXED clears the end time to null.
        Assert.Equal(("FIXED", null), (fixedAgain.Access, fixedAgain.AccessEndsAt));

        // A new password ends her sessions; the revoke route ends the one she opens after.
        var reset = await owner.PutAsJsonAsync($"api/v1/users/{ana.UserId}/credential", new SetCredentialRequest("ana", "nova-senha-ana"));
        Assert.Equal(HttpStatusCode.NoContent, reset.StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await anaClient.GetAsync("api/v1/me")).StatusCode);
        anaClient = await server.SignInAsync("ana", "nova-senha-ana");
        var revoked = await owner.PostAsync($"api/v1/users/{ana.UserId}/sessions/revoke", null).Ok<RevokedSessionsResponse>();
        // The session from before the reset has already ended, so only the one opened after it is
        // left and exactly one is revoked.
        Assert.Equal(1, revoked.Revoked);
        Assert.Equal(HttpStatusCode.Unauthorized, (await anaClient.GetAsync("api/v1/me")).StatusCode);

        var removed = await owner.DeleteAsync($"api/v1/people/{ana.UserId}/access").Ok<PersonResponse>();
        Assert.Equal("NONE", removed.Access);
        // Relies on the people list placing the person created last at the end, and shows that a
        // person with no access is still listed.
        Assert.Equal("NONE", (await owner.GetFromJsonAsync<List<PersonResponse>>("api/v1/people"))!.Last().Access);
        var login = await server.Client.PostAsJsonAsync("api/v1/auth/login",
            new LoginRequest("ana", "nova-senha-ana", null, Guid.NewGuid(), "DESKTOP", "x"));
        // With access NONE, even the new password no longer signs her in.
        Assert.False(login.IsSuccessStatusCode);

        // Memberships: a manager granted through the users route and taken away again.
        var unitId = (await owner.GetFromJsonAsync<MeResponse>("api/v1/me"))!.AvailableUnits[0].Id;
        // The users route creates the login and a MANAGER membership at the owner's first
        // available unit in one call.
        var beto = await owner.PostAsJsonAsync("api/v1/users", new GrantRequest(null, "Beto Lima", RoleCodes.Manager,
            RestaurantUnitId: unitId, Login: "beto", Password: "senha-do-beto")).Ok<MembershipResponse>();
        Assert.Contains(await owner.GetFromJsonAsync<List<MembershipResponse>>("api/v1/users") ?? [], m => m.MembershipId == beto.MembershipId && m.Login == "beto");
        Assert.Equal(HttpStatusCode.NoContent, (await owner.DeleteAsync($"api/v1/users/memberships/{beto.MembershipId}")).StatusCode);
    }

    [Fact]
    public async Task Staff_rules_guard_logins_the_owner_role_and_the_last_owner()
    {
        var owner = await server.SignInAsync();
        await owner.PostAsJsonAsync("api/v1/people", new PersonRequest("Caio", "caio", "senha-do-caio", RoleCodes.Manager)).Ok<PersonResponse>();
        // The login differs from the existing one only in letter case and is still refused as
        // taken, so login uniqueness ignores case.
        var taken = await owner.PostAsJsonAsync("api/v1/people", new PersonRequest("Outro Caio", "CAIO", "senha-outra", RoleCodes.Waiter))
            .RefusedWith(HttpStatusCode.Conflict);
        Assert.Equal("login_taken", taken.Code);
        // The people route refuses the owner role with 422, and its message is checked for the
        // organization-wide wording.
        var ownerRole = await owner.PostAsJsonAsync("api/v1/people", new PersonRequest("Dono", "dono2", "senha-do-dono", "owner"))
            .RefusedWith(HttpStatusCode.UnprocessableEntity);
        Assert.Contains("toda a organização", ownerRole.Message);

        // A manager manages people but not the owner: neither her password nor her access.
        var manager = await server.SignInAsync("caio", "senha-do-caio");
        // The owner's own user id is the target of the three manager attempts below.
        var me = (await owner.GetFromJsonAsync<MeResponse>("api/v1/me"))!;
        Assert.Equal("owner_protected", (await manager.PutAsJsonAsync($"api/v1/users/{me.UserId}/credential",
            new SetCredentialRequest("dona", "tomada-de-conta")).RefusedWith(HttpStatusCode.Forbidden)).Code);
        Assert.Equal("organization_wide", (await manager.PutAsJsonAsync($"api/v1/people/{me.UserId}/access",
            new AccessRequest("WAITER", "FIXED")).RefusedWith(HttpStatusCode.Forbidden)).Code);
        // A manager can't grant the owner role either, even under a fresh login.
        Assert.Equal("owner_protected", (await manager.PostAsJsonAsync("api/v1/users",
            new GrantRequest(null, "Caio", RoleCodes.Owner, Login: "caio2", Password: "senha-do-caio")).RefusedWith(HttpStatusCode.Forbidden)).Code);

        // Single expects exactly one owner membership in the shared fixture; removing it would
        // leave no owner, so the delete is refused with last_owner.
        var ownMembership = (await owner.GetFromJsonAsync<List<MembershipResponse>>("api/v1/users"))!.Single(m => m.RoleCode == RoleCodes.Owner);
        Assert.Equal("last_owner", (await owner.DeleteAsync($"api/v1/users/memberships/{ownMembership.MembershipId}")
            .RefusedWith(HttpStatusCode.UnprocessableEntity)).Code);
    }

    [Fact]
    public async Task The_owner_lists_units_and_saves_the_operation_and_the_comanda_range()
    {
        var owner = await server.SignInAsync();
        // Matriz is the unit the owner's current-unit routes act on, as the saved operation's
        // UnitId confirms below.
        var unit = (await owner.GetFromJsonAsync<List<UnitResponse>>("api/v1/units"))!.Single(u => u.Name == "Matriz");
        var beach = await owner.PostAsJsonAsync("api/v1/units", new UnitRequest("praia", "Unidade Praia")).Ok<UnitResponse>();
        // A unit created with only a code and a name gets these defaults: timezone, currency and a
        // 0.1 service fee rate.
        Assert.Equal(("America/Sao_Paulo", "BRL", 0.1m), (beach.Timezone, beach.Currency, beach.ServiceFeeRate));
        // The list comes back with the original unit first and the new one after it.
        Assert.Equal(["Matriz", "Unidade Praia"], (await owner.GetFromJsonAsync<List<UnitResponse>>("api/v1/units"))!.Select(u => u.Name));
        // The owner edits, from here, a person who works only at the other unit.
        var rui = await owner.PostAsJsonAsync("api/v1/users", new GrantRequest(null, "Rui", RoleCodes.Waiter,
            RestaurantUnitId: beach.Id, Login: "rui", Password: "senha-do-rui")).Ok<MembershipResponse>();
        var edited = await owner.PutAsJsonAsync($"api/v1/people/{rui.UserId}", new PersonUpdateRequest("Rui da Praia")).Ok<PersonResponse>();
        // The person is found and renamed even though their only membership is at the other unit,
        // and Access reads NONE here for that reason.
        Assert.Equal(("Rui da Praia", "NONE"), (edited.DisplayName, edited.Access));

        // The arguments map to SLA minutes, whether table values are shown, the kitchen notice and
        // the fee rate, in the same order the summary assertion below pairs them.
        var saved = await owner.PutAsJsonAsync("api/v1/units/current/operation",
            new OperationSettingsRequest(20, false, KitchenNotices.Both, 0.125m)).Ok<OperationSettingsResponse>();
        Assert.Equal((unit.Id, 20, KitchenNotices.Both), (saved.UnitId, saved.ProductionSlaMinutes, saved.KitchenNotice));
        // The unit summary in /me reflects the saved settings immediately.
        var summary = (await owner.GetFromJsonAsync<MeResponse>("api/v1/me"))!.AvailableUnits.Single(u => u.Id == unit.Id);
        Assert.Equal((20, false, KitchenNotices.Both, 0.125m),
            (summary.ProductionSlaMinutes, summary.ShowTableValues, summary.KitchenNotice, summary.ServiceFeeRate));

        // The range is inclusive: 100 to 104 gives five comandas, and all of them start free on
        // the board.
        var range = await owner.PutAsJsonAsync("api/v1/units/current/comanda-range", new ComandaRangeRequest(100, 104)).Ok<ComandaRangeResponse>();
        Assert.Equal((100, 104), (range.First, range.Last));
        var board = (await owner.GetFromJsonAsync<ComandaBoardResponse>("api/v1/comandas/board"))!;
        Assert.Equal([100, 101, 102, 103, 104], board.Free);

        // An unknown kitchen notice is a 400 validation error whose message lists the accepted
        // values.
        var notice = await owner.PutAsJsonAsync("api/v1/units/current/operation",
            new OperationSettingsRequest(20, false, "SOUND")).RefusedWith(HttpStatusCode.BadRequest);
        Assert.Contains(notice.Violations!, v => v.Message.Contains("SCREEN, PRINTER, BOTH"));
    }

    [Fact]
    public async Task Unit_settings_refuse_a_half_range_an_oversized_range_and_a_fee_with_too_many_decimals()
    {
        var owner = await server.SignInAsync();
        // Only First is given; the message requires both ends of the range or neither.
        var half = await owner.PutAsJsonAsync("api/v1/units/current/comanda-range", new ComandaRangeRequest(First: 5)).RefusedWith(HttpStatusCode.BadRequest);
        Assert.Contains("nenhum dos dois", half.Violations!.Single().Message);
        // 1 to 1001 inclusive is 1,001 comandas, one more than the 1,000 the message names.
        var wide = await owner.PutAsJsonAsync("api/v1/units/current/comanda-range", new ComandaRangeRequest(1, 1001)).RefusedWith(HttpStatusCode.BadRequest);
        Assert.Contains("1.000 comandas", wide.Violations!.Single().Message);
        // 0.12345 has five decimals and is refused, while 0.125 is saved in the units test; the
        // violation names the field in camelCase.
        var fee = await owner.PutAsJsonAsync("api/v1/units/current/operation",
            new OperationSettingsRequest(15, true, ServiceFeeRate: 0.12345m)).RefusedWith(HttpStatusCode.BadRequest);
        Assert.Equal("serviceFeeRate", fee.Violations!.Single().Field);
    }
}
