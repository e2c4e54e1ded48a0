/*
 * Keeps the paired agent's state as JSON in one directory and seals the token with a Data
 * Protection protector whose key ring sits in that directory's "chaves" subfolder. Save writes a
 * temporary file, restricts it to its owner off Windows, then moves it over agente.json. Load
 * reverses this and unprotects the token, returning null only when no file exists.
 */
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.KeyManagement;

namespace Solretor.PrintAgent;

/// Persists the agent's identity with the token sealed at rest: ASP.NET Data Protection (keys
/// protected with machine DPAPI on Windows), owner-only file permissions elsewhere.
public sealed class AgentStore
{
    /// <summary>
    /// Protect and Unprotect must use the same purpose, so changing this string leaves every saved
    /// token unreadable.
    /// </summary>
    private const string Purpose = "Solretor.PrintAgent.Token.v1";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly IDataProtector protector;

    public AgentStore(string directory)
    {
        Directory = directory;
        System.IO.Directory.CreateDirectory(directory);
        IDataProtectionProvider provider = DataProtectionProvider.Create(
            new DirectoryInfo(Path.Combine(directory, "chaves")),
            options =>
            {
                // The application name also isolates the key ring, so it must stay the same
                // between Save and Load.
                options.SetApplicationName("solretor-agente-impressao");
                if (OperatingSystem.IsWindows())
                {
                    // On Windows the keys are encrypted with machine-scope DPAPI, so a copy of the
                    // directory cannot be read on another machine.
                    options.ProtectKeysWithDpapi(protectToLocalMachine: true);
                }
            });
        protector = provider.CreateProtector(Purpose);
    }

    public string Directory { get; }

    private string FilePath => Path.Combine(Directory, "agente.json");

    /// A directory the service account owns where that is possible, the working directory otherwise.
    public static string DefaultDirectory()
    {
        string? overridden = Environment.GetEnvironmentVariable("SOLRETOR_AGENT_DATA");
        // An empty variable counts as unset and falls through to the platform default.
        if (!string.IsNullOrEmpty(overridden))
        {
            return overridden;
        }
        if (OperatingSystem.IsWindows())
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Solretor", "agente-impressao");
        }
        return OperatingSystem.IsMacOS() ? "/Library/Application Support/Solretor/agente-impressao" : "/var/lib/solretor-agente";
    }

    /// Null when nothing has been paired yet — which is not an error: the operator runs `pair`.
    public AgentState? Load()
    {
        // Only a missing file gives null; malformed JSON or a token sealed under other keys
        // throws.
        if (!File.Exists(FilePath))
        {
            return null;
        }
        Stored stored = JsonSerializer.Deserialize<Stored>(File.ReadAllText(FilePath), Json)!;
        return new AgentState(
            stored.ServerUrl,
            stored.AgentId,
            stored.Name,
            stored.UnitName,
            protector.Unprotect(stored.SealedToken),
            stored.PinnedAuthority);
    }

    public void Save(AgentState state)
    {
        Stored stored = new(
            state.ServerUrl,
            state.AgentId,
            state.Name,
            state.UnitName,
            protector.Protect(state.Token),
            state.PinnedAuthority);
        // Writing beside the target and then moving means an interrupted write leaves the previous
        // agente.json as it was.
        string temporary = FilePath + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(stored, Json));
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(temporary, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        File.Move(temporary, FilePath, overwrite: true);
    }

    /// <summary>
    /// Mirrors AgentState but holds the sealed token, so the clear token is never written to disk.
    /// </summary>
    private sealed record Stored(
        string ServerUrl,
        Guid AgentId,
        string Name,
        string UnitName,
        string SealedToken,
        string? PinnedAuthority);
}
