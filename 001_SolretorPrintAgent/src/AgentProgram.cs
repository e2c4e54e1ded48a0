/*
 * Turns the command line into a command word and "--name value" options, then runs pairing, a
 * printer test, a status report or the long-running service. Pairing gets an agent identity
 * through AgentClient and saves it in AgentStore; status and run only read that saved state, so
 * pair must succeed before run can start. The listed failure types become one line on standard
 * error and exit code 1; other exceptions propagate.
 */
using Solretor.Printing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Solretor.PrintAgent;

public static class AgentProgram
{
    public static Task<int> Main(string[] args) => RunAsync(args);

    public static async Task<int> RunAsync(string[] args)
    {
        // The first argument not starting with "--" is taken, so the command must come before any
        // option that takes a value: with "--data d run", "d" would be the command and fall to
        // Usage.
        string command = args.FirstOrDefault(a => !a.StartsWith("--", StringComparison.Ordinal)) ?? "run";
        Dictionary<string, string> options = Options(args);

        // --data overrides where the paired state is kept, for every command.
        AgentStore store = new(options.GetValueOrDefault("data") ?? AgentStore.DefaultDirectory());
        try
        {
            return command switch
            {
                "pair" => await PairAsync(store, options),
                "test" => await TestAsync(options),
                "status" => Status(store),
                "run" => await RunServiceAsync(store, args),
                _ => Usage(),
            };
        }
        catch (Exception ex) when (ex is AgentException or PrinterConfigurationException or PrinterUnavailableException or HttpRequestException or UriFormatException)
        {
            Console.Error.WriteLine("erro: " + ex.Message);
            return 1;
        }
    }

    private static async Task<int> PairAsync(AgentStore store, Dictionary<string, string> options)
    {
        Uri server = new(Required(options, "server").TrimEnd('/') + "/");
        string name = options.GetValueOrDefault("name") ?? Environment.MachineName;
        string? confirmed = options.GetValueOrDefault("confirm");

        // The one-time code is never the only check: before the CA is trusted, the operator sees
        // the short code of the CA received and confirms it matches the one the SERVER shows. With
        // --confirm the code is checked instead of asked for.
        AgentState state = await AgentClient.Network().PairAsync(
            server,
            Required(options, "code"),
            name,
            shortCode =>
            {
                Console.WriteLine("Código do certificado do servidor: " + shortCode);
                if (confirmed is not null)
                {
                    // Both sides keep only ASCII letters and digits, uppercased, so "ab12 cd34"
                    // matches "AB12CD34".
                    return Normalize(confirmed) == Normalize(shortCode);
                }
                Console.Write("Ele é igual ao que aparece na janela do servidor? (s/N) ");
                string? answer = Console.ReadLine()?.Trim().ToLowerInvariant();
                // Only "s" or "sim", in any case, confirms; an empty answer or end of input
                // refuses, and AgentClient.PairAsync then throws.
                return answer is "s" or "sim";
            },
            CancellationToken.None);
        // Reached only after the server accepted the code, so a failed or cancelled pairing leaves
        // the stored state untouched.
        store.Save(state);
        Console.WriteLine($"Agente \"{state.Name}\" pareado com {state.UnitName} em {state.ServerUrl}.");
        Console.WriteLine("No cadastro da impressora (tela de impressoras), escolha este agente para as impressoras ligadas a este computador.");
        return 0;
    }

    private static async Task<int> TestAsync(Dictionary<string, string> options)
    {
        PrinterSettings printer = PrinterSettings.Parse(options.GetValueOrDefault("kind") ?? "THERMAL_80", Required(options, "connection"));
        // Double quotes in the description become single quotes so they cannot end the JSON string
        // value early.
        byte[] bytes = DocumentRenderer.Render("TEST_PAGE", "{\"printer\":\"" + printer.Describe().Replace("\"", "'", StringComparison.Ordinal) + "\"}", printer, null);
        await PrinterTransport.SendAsync(printer, bytes, CancellationToken.None);
        Console.WriteLine("Página de teste enviada para " + printer.Describe() + ".");
        return 0;
    }

    private static int Status(AgentStore store)
    {
        AgentState? state = store.Load();
        if (state is null)
        {
            Console.WriteLine("Não pareado. Dados em " + store.Directory + ".");
            return 1;
        }
        Console.WriteLine($"Agente \"{state.Name}\" ({state.AgentId}) de {state.UnitName}");
        Console.WriteLine("Servidor: " + state.ServerUrl + (state.PinnedAuthority is null ? "" : " (certificado fixado)"));
        return 0;
    }

    private static async Task<int> RunServiceAsync(AgentStore store, string[] args)
    {
        AgentState? state = store.Load();
        if (state is null)
        {
            // Exit code 2 here, unlike the 1 from status, marks the service as unable to start at
            // all.
            Console.Error.WriteLine("Este agente ainda não foi pareado (dados em " + store.Directory + "). Rode: pair --server <endereço> --code <código>");
            return 2;
        }
        var builder = Host.CreateApplicationBuilder(args);
        builder.Services.AddWindowsService(o => o.ServiceName = "SolretorAgenteImpressao");
        builder.Services.AddSystemd();
        // The state loaded above is captured, so the job source is built from it when the host
        // creates the worker.
        builder.Services.AddHostedService(sp => new AgentWorker(AgentClient.Network().Source(state), sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<AgentWorker>>()));
        using IHost host = builder.Build();
        await host.RunAsync();
        return 0;
    }

    private static int Usage()
    {
        Console.Error.WriteLine("uso: Solretor.PrintAgent pair|test|status|run [opções] (veja o início de Program.cs ou o LEIA-ME)");
        return 2;
    }

    private static string Normalize(string code)
    {
        return new string(code.Where(char.IsAsciiLetterOrDigit).ToArray()).ToUpperInvariant();
    }

    /// <summary>
    /// An option given without a value is stored as "" and counts as missing here.
    /// </summary>
    private static string Required(Dictionary<string, string> options, string name) =>
        options.GetValueOrDefault(name) is { Length: > 0 } value
        ? value
        : throw new AgentException("informe --" + name);

    private static Dictionary<string, string> Options(string[] args)
    {
        Dictionary<string, string> options = new(StringComparer.Ordinal);
        for (int i = 0; i < args.Length; i++)
        {
            if (!args[i].StartsWith("--", StringComparison.Ordinal))
            {
                continue;
            }
            // An option takes the next argument as its value unless that starts with "--" or is
            // absent; then it gets "". Repeats overwrite: "--name a --name b" leaves "b".
            options[args[i][2..]] = i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal) ? args[++i] : "";
        }
        return options;
    }
}
