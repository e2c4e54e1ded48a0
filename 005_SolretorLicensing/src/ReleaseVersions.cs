using System;

namespace Solretor.Licensing
{
    // Ordering of release versions, telling an upgrade from a downgrade.
    public static class ReleaseVersions
    {
        // Per the semantic-versioning rules the comparison below relies on: a version without
        // a pre-release sorts after the same pre-release, identifiers are compared numerically
        // when both are numeric, build metadata is ignored.
        public static int Compare(string a, string b)
        {
            // A missing or non-numeric core part counts as 0, so "2" and "2.0.0" compare equal, as
            // do "1.x.3" and "1.0.3".
            var (core, pre) = Split(a);
            var (otherCore, otherPre) = Split(b);
            for (var i = 0; i < 3; i++)
            {
                var difference = core[i].CompareTo(otherCore[i]);
                if (difference != 0)
                    return difference;
            }

            // A version without a pre-release ranks above any pre-release of the same core:
            // "1.0.0" > "1.0.0-rc.1".
            if (pre.Length == 0 || otherPre.Length == 0)
                return pre.Length == 0 ? otherPre.Length == 0 ? 0 : 1 : -1;

            for (var i = 0; i < Math.Min(pre.Length, otherPre.Length); i++)
            {
                // A numeric identifier ranks below a non-numeric one, so "1.0.0-1" <
                // "1.0.0-alpha". Numeric identifiers compare by value: "rc.10" > "rc.9".
                var difference = long.TryParse(pre[i], out var number) && long.TryParse(otherPre[i], out var otherNumber)
                    ? number.CompareTo(otherNumber)
                    : long.TryParse(pre[i], out _)
                        ? -1
                        : long.TryParse(otherPre[i], out _)
                            ? 1
                            : string.CompareOrdinal(pre[i], otherPre[i]);
                if (difference != 0)
                    return Math.Sign(difference);
            }

            // Equal up to the shorter list, the longer pre-release wins: "1.0.0-a.1" > "1.0.0-a".
            return pre.Length.CompareTo(otherPre.Length);
        }

        private static (long[] core, string[] pre) Split(string version)
        {
            // Build metadata after '+' is dropped before anything else, so "1.0.0+5" equals
            // "1.0.0".
            var trimmed = version.Split('+')[0];
            // Only the first '-' splits core from pre-release; later hyphens stay inside the
            // identifiers.
            var separator = trimmed.IndexOf('-', StringComparison.Ordinal);
            var core = (separator < 0 ? trimmed : trimmed[..separator]).Split('.');
            var numbers = new long[3];
            for (var i = 0; i < 3; i++)
                numbers[i] = i < core.Length && long.TryParse(core[i], out var component) ? component : 0L;
            return (numbers, separator < 0 ? [] : trimmed[(separator + 1)..].Split('.'));
        }
    }
}
