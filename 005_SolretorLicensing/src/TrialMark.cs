using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.Versioning;
using Microsoft.Win32;
using System.Linq;

namespace Solretor.Licensing
{
    // The one memory of when this installation first ran, kept in as many independent places
    // as the writer can reach. The trial period measures the age of that fact rather than the
    // data directory's clock.
    //
    // A mark that cannot be written in some location is not an error: the stores that can be
    // written keep measuring, and the rest add nothing.
    public static class TrialMark
    {
        private const string FileName = ".first-run";
        private const string WindowsKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Solretor";
        private const string WindowsValue = "FirstRun";

        // Oldest valid observation wins, and every store without a readable mark is given the
        // winner: rewinding one of them by hand changes nothing, since the others hold the
        // truth.
        public static DateTimeOffset Resolve(
            string dataDirectory,
            DateTimeOffset? databaseCreatedAt,
            DateTimeOffset now,
            string? secondaryDirectory = null)
        {
            // Materialised once because both loops below walk the same stores, and each Stores
            // call would recheck the platform and profile.
            var stores = Stores(dataDirectory, secondaryDirectory).ToList();
            var observations = new List<DateTimeOffset>();
            // The database creation time is one observation, but no store is ever written from it
            // except through the minimum below.
            if (databaseCreatedAt is { } observation)
                observations.Add(observation);
            foreach (var store in stores)
            {
                if (Read(store) is { } mark)
                    observations.Add(mark);
            }

            // With no observation anywhere, this run is the first one and now becomes the mark.
            var resolved = observations.Count > 0 ? observations.Min() : now;
            foreach (var store in stores)
            {
                // Read again rather than reusing the first pass, so an unparseable mark is treated
                // like a missing one and overwritten with the resolved value.
                if (Read(store) is null)
                    Write(store, resolved);
            }
            return resolved;
        }

        private static IEnumerable<string> Stores(string dataDirectory, string? secondaryDirectory)
        {
            yield return Path.Combine(dataDirectory, FileName);
            // A second directory named by the host is used as it is; without it Windows falls
            // back to the registry and others to a file under the profile.
            if (secondaryDirectory is not null)
            {
                yield return Path.Combine(secondaryDirectory, FileName);
                yield break;
            }
            if (OperatingSystem.IsWindows())
            {
                // Under HKEY_LOCAL_MACHINE a write usually needs elevated rights; failure is
                // tolerated and leaves only the data file.
                yield return WindowsKey;
                yield break;
            }
            var profile = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // An empty profile path yields no second store, leaving the data directory alone.
            if (!string.IsNullOrWhiteSpace(profile))
                yield return Path.Combine(profile, "solretor", FileName);
        }

        private static DateTimeOffset? Read(string store)
        {
            try
            {
                // The "HKEY_" prefix is what tells a registry store from a file path, so a file
                // store must never start with it.
                var text = (store.StartsWith(@"HKEY_", StringComparison.Ordinal)
                    ? ReadWindows(store)
                    : File.Exists(store) ? File.ReadAllText(store) : null)?.Trim();
                // A text that will not parse as a date counts as no mark at all.
                return DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var value)
                    ? value.ToUniversalTime()
                    : null;
            }
            catch (Exception exception) when (Tolerated(exception))
            {
                return null;
            }
        }

        private static void Write(string store, DateTimeOffset value)
        {
            try
            {
                if (store.StartsWith(@"HKEY_", StringComparison.Ordinal))
                {
                    WriteWindows(store, value);
                    return;
                }
                // Stores are always built with Path.Combine from a directory, so the parent is
                // never null here.
                Directory.CreateDirectory(Path.GetDirectoryName(store)!);
                // Round-trip format in UTC, so the Read parse gives back the same instant whatever
                // the culture or time zone.
                File.WriteAllText(store, value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
            }
            catch (Exception exception) when (Tolerated(exception))
            {
            }
        }

        // The exception types that mean "this store cannot be reached from the current
        // privileges or configuration", which the caller treats exactly like not being able to
        // write there at all: the other stores carry the mark.
        private static bool Tolerated(Exception exception) => exception is
            IOException or UnauthorizedAccessException or System.Security.SecurityException or NotSupportedException or ArgumentException;

        /// <summary>
        /// The attribute satisfies the platform analyzer; the runtime check inside still returns
        /// nothing elsewhere.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private static string? ReadWindows(string store) => OperatingSystem.IsWindows()
            ? Registry.GetValue(store, WindowsValue, null) as string
            : null;

        [SupportedOSPlatform("windows")]
        private static void WriteWindows(string store, DateTimeOffset value)
        {
            if (OperatingSystem.IsWindows())
                Registry.SetValue(store, WindowsValue, value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
        }
    }
}
