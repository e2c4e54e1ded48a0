/*
 * Checks where a person with the KITCHEN role lands after desk sign-in. The shell opens the
 * elsewhere page and flags the elsewhere section instead of a till section. The page's address is
 * "producao", resolved against the server's base address.
 */
using System.Net.Http.Json;
using Solretor.Contracts;
using Solretor.Desktop.ViewModels;
using Solretor.Tests.Server;

namespace Solretor.Tests.Desktop;

public class DesktopElsewhereTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task D13_a_cook_signs_in_and_is_sent_to_the_kitchen_board()
    {
        var owner = await server.SignInAsync();
        (await owner.PostAsJsonAsync("api/v1/people", new PersonRequest("Dora Cozinha", "dora", "senha-da-dora", "KITCHEN"))).EnsureSuccessStatusCode();

        await using var desk = await Desk.SignInAsync(server, "dora", "senha-da-dora");
        var page = Assert.IsType<ElsewhereViewModel>(desk.Shell.CurrentPage);
        Assert.True(desk.Shell.IsElsewhere && desk.Shell.IsElsewhereSection);
        Assert.Equal("O quadro da cozinha fica no navegador", page.Headline);
        Assert.Equal(new Uri(server.Client.BaseAddress!, "producao").ToString(), page.AddressText);
    }
}
