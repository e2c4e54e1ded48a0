using System.Text.Json;

namespace Solretor.Api.Modules.Updates;

/// <summary>
/// The update state file and the folder of received versions, both under
/// <c>&lt;data&gt;/atualizacoes</c>. Two processes use it — the supervisor and the server — so each
/// save replaces the whole file at once and each load reads it fresh.
/// </summary>
public sealed class UpdateStateStore(string dataDirectory)
{
    private const string StateFile = "estado.json";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>Where received versions are unpacked, one folder per version, beside the state file.</summary>
    public string Directory { get; } = Path.Combine(dataDirectory, "atualizacoes");

    private string FilePath => Path.Combine(Directory, StateFile);

    /// <summary>
    /// A missing file is a machine that never updated. An unreadable one is treated the same way:
    /// the bundled version then starts, which is the safe fallback for a state nobody can read.
    /// </summary>
    public UpdateState Load()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<UpdateState>(File.ReadAllBytes(FilePath), Json) ?? UpdateState.Empty
                : UpdateState.Empty;
        }
        catch (JsonException)
        {
            return UpdateState.Empty;
        }
    }

    public void Save(UpdateState state)
    {
        System.IO.Directory.CreateDirectory(Directory);
        // Written beside and moved over, so a crash mid-write leaves the previous state whole.
        var temporary = FilePath + ".tmp";
        File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(state, Json));
        File.Move(temporary, FilePath, overwrite: true);
    }
}
