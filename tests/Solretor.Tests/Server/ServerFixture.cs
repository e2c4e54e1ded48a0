using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Builder;
using Npgsql;
using Solretor.Contracts;

namespace Solretor.Tests.Server;

/// <summary>
/// A real server on a loopback port over a database of its own, booted as the program boots it.
/// PostgreSQL comes from <c>ConnectionStrings__Mesa</c> (the CI's cluster).
/// </summary>
public class ServerFixture : IAsyncLifetime
{
    public const string OwnerLogin = "dona";
    public const string OwnerPassword = "senha-forte-1";

    private static readonly string Admin = Environment.GetEnvironmentVariable("ConnectionStrings__Mesa")
        ?? "Host=127.0.0.1;Port=55432;Username=postgres;Database=postgres";

    private readonly string database = "solretor_t" + Guid.NewGuid().ToString("N")[..12];

    public WebApplication App { get; private set; } = null!;
    public HttpClient Client { get; private set; } = null!;
    public string DataDirectory { get; } = Directory.CreateTempSubdirectory("solretor-test").FullName;
    public InitialSetupResponse Setup { get; private set; } = null!;

    /// <summary>Settings a fixture adds to the server's own, as <c>Key=Value</c>.</summary>
    protected virtual IEnumerable<string> Settings => [];

    /// <summary>False leaves the installation new, for a test that runs the first-run setup itself.</summary>
    protected virtual bool RunsSetup => true;

    /// <summary>Registrations a fixture adds over the server's own (e.g. a clock of its own).</summary>
    protected virtual void ConfigureServices(Microsoft.Extensions.DependencyInjection.IServiceCollection services) { }

    public virtual async Task InitializeAsync()
    {
        await using (var connection = new NpgsqlConnection(Admin))
        {
            await connection.OpenAsync();
            await new NpgsqlCommand($"CREATE DATABASE {database}", connection).ExecuteNonQueryAsync();
        }

        var connectionString = new NpgsqlConnectionStringBuilder(Admin) { Database = database }.ConnectionString;
        App = Api.Program.Build([
            "--urls=http://127.0.0.1:0",
            $"--ConnectionStrings:Mesa={connectionString}",
            $"--Solretor:DataDirectory={DataDirectory}",
            "--Solretor:Tls:Enabled=false",
            "--Serilog:MinimumLevel:Default=Warning",
            .. Settings.Select(s => "--" + s),
        ], ConfigureServices);
        await Api.Program.BootAsync(App, CancellationToken.None);
        await App.StartAsync();
        Client = new HttpClient { BaseAddress = new Uri(App.Urls.First()) };

        if (!RunsSetup) return;
        var code = (await File.ReadAllTextAsync(Path.Combine(DataDirectory, "setup-code.txt"))).Trim();
        var setup = await Client.PostAsJsonAsync("api/v1/setup",
            new InitialSetupRequest(code, "Bar do Porto", "Matriz", "Dona Rosa", OwnerLogin, OwnerPassword));
        setup.EnsureSuccessStatusCode();
        Setup = (await setup.Content.ReadFromJsonAsync<InitialSetupResponse>())!;
    }

    /// <summary>A client signed in as the given person, with the unit header the desktop sends.</summary>
    public async Task<HttpClient> SignInAsync(string login = OwnerLogin, string password = OwnerPassword)
    {
        var response = await Client.PostAsJsonAsync("api/v1/auth/login",
            new LoginRequest(login, password, null, Guid.NewGuid(), "DESKTOP", "Caixa de teste"));
        response.EnsureSuccessStatusCode();
        var session = (await response.Content.ReadFromJsonAsync<LoginResponse>())!;
        var client = new HttpClient { BaseAddress = Client.BaseAddress };
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);
        var me = (await client.GetFromJsonAsync<MeResponse>("api/v1/me"))!;
        client.DefaultRequestHeaders.Add("X-Unit-Id", me.AvailableUnits[0].Id.ToString());
        return client;
    }

    public virtual async Task DisposeAsync()
    {
        Client.Dispose();
        await App.StopAsync();
        await App.DisposeAsync();
        NpgsqlConnection.ClearAllPools();
        await using var connection = new NpgsqlConnection(Admin);
        await connection.OpenAsync();
        await new NpgsqlCommand($"DROP DATABASE IF EXISTS {database} WITH (FORCE)", connection).ExecuteNonQueryAsync();
    }
}
