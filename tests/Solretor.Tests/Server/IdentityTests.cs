/*
 * Checks one-time installation setup and owner sign-in against a ServerFixture whose setup has
 * already run. The tests show that a second setup is refused and that the owner's roles,
 * permissions and default cash register are reported. Logout ends the session, and failed logins
 * get the same answer whatever part was wrong.
 */
using System.Net;
using System.Net.Http.Json;
using Solretor.Contracts;

namespace Solretor.Tests.Server;

public class IdentityTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task A_new_installation_is_set_up_once_and_its_owner_signs_in_and_out()
    {
        Assert.False(string.IsNullOrEmpty(server.Setup.RecoveryKey));
        // The fixture has already completed setup, so this second request with different data must
        // fail, and the server info must no longer ask for setup.
        var again = await server.Client.PostAsJsonAsync("api/v1/setup",
            new InitialSetupRequest("X", "Outro", "Outra", "Outro Dono", "outro", "senha-forte-2"));
        Assert.False(again.IsSuccessStatusCode);
        var info = await server.Client.GetFromJsonAsync<ServerInfoResponse>("api/v1/server/info");
        Assert.False(info!.SetupRequired);

        // A signed-in owner carries the owner role and cash.read permission, and sees exactly one
        // register, CX1, that the test never created. The session reports the DESKTOP client kind.
        var owner = await server.SignInAsync();
        var me = await owner.GetFromJsonAsync<MeResponse>("api/v1/me");
        Assert.Equal("Dona Rosa", me!.DisplayName);
        Assert.Contains(RoleCodes.Owner, me.Roles);
        Assert.Contains("cash.read", me.Permissions);
        var register = Assert.Single((await owner.GetFromJsonAsync<List<CashRegisterResponse>>("api/v1/cash/registers"))!);
        Assert.Equal(("CX1", "Caixa 1"), (register.Code, register.Name));
        var session = await owner.GetFromJsonAsync<SessionInfo>("api/v1/auth/session");
        Assert.Equal("DESKTOP", session!.ClientKind);

        // Logout answers 204, and afterwards the same client gets 401 from /me.
        Assert.Equal(HttpStatusCode.NoContent, (await owner.PostAsync("api/v1/auth/logout", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await owner.GetAsync("api/v1/me")).StatusCode);
    }

    [Fact]
    public async Task A_wrong_password_is_refused_without_telling_which_part_was_wrong()
    {
        var wrongPassword = await server.Client.PostAsJsonAsync("api/v1/auth/login",
            new LoginRequest(ServerFixture.OwnerLogin, "nao-e-esta", null, Guid.NewGuid(), "DESKTOP", "x"));
        var wrongLogin = await server.Client.PostAsJsonAsync("api/v1/auth/login",
            new LoginRequest("ninguem", "nao-e-esta", null, Guid.NewGuid(), "DESKTOP", "x"));
        Assert.Equal(HttpStatusCode.Unauthorized, wrongPassword.StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, wrongLogin.StatusCode);
        // Both failures carry the same message, so a response does not reveal whether the login
        // name exists.
        Assert.Equal((await wrongLogin.Content.ReadFromJsonAsync<ApiErrorBody>())!.Message,
            (await wrongPassword.Content.ReadFromJsonAsync<ApiErrorBody>())!.Message);
    }
}
