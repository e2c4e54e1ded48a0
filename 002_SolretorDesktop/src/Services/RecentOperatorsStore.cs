using System.Text.Json;

namespace Solretor.Desktop.Services;

/// <summary>
/// A remembered office-coworker login. PRIVACY: this holds identifiers only — never a
/// password, token, or PIN.
/// </summary>
public sealed record RecentOperator(
    string Login, string DisplayName, string Role, DateTimeOffset LastSignedInAt);

/// <summary>Reads and writes desktop.json, which carries the installation identity (ClientId).</summary>
public sealed class SettingsStore : ISettingsStore
{
    public SettingsStore(string filePath) => FilePath = filePath;

    public string FilePath { get; }

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Solretor", "desktop.json");

    public DesktopSettings Load()
    {
        DesktopSettings? loaded = null;
        // A missing file is not an error; it falls through to minting a new identity below.
        if (File.Exists(FilePath))
        {
            try { loaded = JsonSerializer.Deserialize<DesktopSettings>(File.ReadAllText(FilePath), ApiJson.Indented); }
            catch (JsonException ex)
            {
                AppLog.Warn("Arquivo de configuração inválido, recriando: " + ex.Message);
                // The bad file is set aside rather than overwritten, so its contents stay
                // available; a failed move is ignored and the save below replaces it.
                TryMove(FilePath, FilePath + ".corrupt");
            }
        }
        // An empty ClientId counts as no identity, whether the file was absent, unreadable, or
        // held Guid.Empty.
        if (loaded is null || loaded.ClientId == Guid.Empty)
        {
            // First start on this machine, or the file degraded: mint the identity and persist it
            // immediately — an identity that lives only in memory defeats its own purpose.
            loaded = (loaded ?? new DesktopSettings()) with { ClientId = Guid.NewGuid() };
            Save(loaded);
        }

        return loaded;
    }

    public void Save(DesktopSettings settings)
    {
        // The directory may not exist on first start; the null-forgiving is sound because FilePath
        // always has a folder part here.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // A leftover .tmp from an interrupted save is simply overwritten by the next write.
        var tempPath = FilePath + ".tmp";
        File.WriteAllText(tempPath, JsonSerializer.Serialize(settings, ApiJson.Indented));
        // Same volume by construction (tmp lives beside the target); the replace is atomic and
        // never leaves a window where desktop.json is missing — closing such a window would let
        // the next launch pair a fresh ClientId with the old activation token and strand the
        // restored installation.
        File.Move(tempPath, FilePath, overwrite: true);
    }

    private static void TryMove(string from, string to)
    {
        try { File.Move(from, to, overwrite: true); }
        catch (IOException) { /* best effort only */ }
    }
}
