/*
 * Writes each message to the trace output and, while Enabled is true, appends it to a daily file
 * under the user's application data folder. Info, Warn and Error all funnel into Write.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Solretor.Desktop.Services;

public static class AppLog
{
    public static string Directory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Solretor", "logs");

    public static bool Enabled { get; set; } = true;

    public static void Info(string message) => Write("INF", message);

    public static void Warn(string message) => Write("WRN", message);

    public static void Error(string message, Exception? ex = null) =>
        Write("ERR", ex is null ? message : $"{message}{Environment.NewLine}{ex}");

    /// <summary>
    /// Serializes file appends, so lines from concurrent threads in this process are not
    /// interleaved.
    /// </summary>
    private static readonly System.Threading.Lock Gate = new();

    private static void Write(string level, string message)
    {
        Trace.WriteLine($"[{level}] {message}");
        // Trace output still happens when file logging is disabled.
        if (!Enabled)
        {
            return;
        }

        try
        {
            using (Gate.EnterScope())
            {
                System.IO.Directory.CreateDirectory(Directory);
                // The file name uses the local date, so a new file starts each local day.
                var path = Path.Combine(Directory, $"desktop-{DateTime.Now:yyyyMMdd}.log");
                File.AppendAllText(path, $"{DateTimeOffset.Now:O} {level} {message}{Environment.NewLine}");
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
