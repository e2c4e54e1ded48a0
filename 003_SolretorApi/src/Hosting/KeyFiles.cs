namespace Solretor.Api.Hosting;

/// <summary>Resolves key file references against the machine. Relative paths resolve against the given directory or the server's directory, "~/…" against the logged in user.</summary>
public static class KeyFiles
{
    public static string Resolve(string file, string? baseDirectory = null)
    {
        // Only the forward-slash form "~/" is expanded; "~\" and a bare "~" are treated as
        // relative paths.
        if (file.StartsWith("~/", StringComparison.Ordinal)) return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), file[2..]);
        // Rooted paths are returned unchanged. Without a base directory, relative paths resolve
        // against the application directory, not the working directory.
        return Path.IsPathRooted(file) ? file : Path.Combine(baseDirectory ?? AppContext.BaseDirectory, file);
    }
}
