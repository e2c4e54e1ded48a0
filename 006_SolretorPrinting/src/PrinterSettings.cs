namespace Solretor.Printing;

using System.Text.Json;

/// <summary>
/// A registered printer as the dispatcher uses it: its kind (the paper it prints on) and how
/// this machine reaches it. The connection is JSON with a <c>transport</c> and its address:
/// <c>{"transport":"tcp","host":"192.168.0.50","port":9100}</c>,
/// <c>{"transport":"device","path":"/dev/usb/lp0"}</c>, <c>{"transport":"cups","queue":"cozinha"}</c>
/// or <c>{"transport":"windows","name":"EPSON TM-T20"}</c>.
/// </summary>
public sealed class PrinterSettings
{
    private PrinterSettings(string kind, string type)
    {
        Kind = kind;
        Type = type;
    }

    /// <summary>THERMAL_80, THERMAL_58 or A4.</summary>
    public string Kind { get; }

    /// <summary>tcp, device, cups or windows.</summary>
    public string Type { get; }

    public string Host { get; private set; } = "";

    public int Port { get; private set; }

    public string Path { get; private set; } = "";

    public string Queue { get; private set; } = "";

    /// <summary>The printer's name in the Windows spooler.</summary>
    public string Name { get; private set; } = "";

    public static PrinterSettings Parse(string kind, string connection)
    {
        var paper = string.IsNullOrWhiteSpace(kind) ? "THERMAL_80" : kind.Trim().ToUpperInvariant();
        if (paper is not ("THERMAL_80" or "THERMAL_58" or "A4"))
        {
            throw new PrinterConfigurationException($"Tipo de impressora \"{kind}\" desconhecido (use THERMAL_80, THERMAL_58 ou A4).");
        }

        if (string.IsNullOrWhiteSpace(connection))
        {
            throw new PrinterConfigurationException("A impressora não tem conexão configurada.");
        }

        JsonElement root;
        try
        {
            using var document = JsonDocument.Parse(connection);
            root = document.RootElement.Clone();
        }
        catch (JsonException exception)
        {
            throw new PrinterConfigurationException($"A conexão da impressora não é um JSON válido (erro na posição {exception.BytePositionInLine + 1}).");
        }

        var type = root.Text("transport")?.ToLowerInvariant()
            ?? throw new PrinterConfigurationException("A conexão da impressora não informa o transporte (tcp, device, cups ou windows).");
        var printer = new PrinterSettings(paper, type);
        switch (type)
        {
            case "tcp":
                printer.Host = Required(root, type, "host");
                printer.Port = root.Number("port") switch
                {
                    null => 9100,
                    >= 1 and <= 65535 and var port when port == decimal.Truncate(port) => (int)port,
                    _ => throw new PrinterConfigurationException($"Porta \"{root.Text("port")}\" inválida para a impressora em {printer.Host}.")
                };
                break;
            case "device":
                printer.Path = Required(root, type, "path");
                break;
            case "cups":
                printer.Queue = Required(root, type, "queue");
                break;
            case "windows":
                printer.Name = Required(root, type, "name");
                break;
            default:
                throw new PrinterConfigurationException($"Tipo de conexão \"{type}\" desconhecido.");
        }

        return printer;
    }

    /// <summary>Where the printer is, in words an operator recognizes.</summary>
    public string Describe() => Type switch
    {
        "tcp" => Host.Contains(':') ? $"[{Host}]:{Port}" : $"{Host}:{Port}",
        "device" => Path,
        "cups" => "fila CUPS " + Queue,
        _ => Name + " (Windows)"
    };

    private static string Required(JsonElement root, string type, string field) =>
        root.Text(field) ?? throw new PrinterConfigurationException($"A conexão \"{type}\" da impressora precisa do campo \"{field}\".");
}
