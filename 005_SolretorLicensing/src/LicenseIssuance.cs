using System;
using System.Collections.Generic;
using System.Linq;

namespace Solretor.Licensing;

public static class LicenseIssuance
{
    /// <summary>
    /// A license becomes valid this much before its issuance instant, so clock skew on
    /// the installation does not reject a freshly issued license.
    /// </summary>
    public static readonly TimeSpan NotBeforeSlack = TimeSpan.FromMinutes(5);

    /// <summary>
    /// One license payload from a holder and its terms: clamped dates, core modules always on, and
    /// validated extras appended.
    /// </summary>
    public static LicensePayload Build(LicenseHolder holder, LicenseTerms terms, Guid licenseId, DateTimeOffset now)
    {
        // Expiry must be strictly after now. An expiry equal to now is rejected, so a payload
        // never starts out already expired.
        if (terms.ExpiresAt <= now)
            throw new ArgumentException($"expiry {terms.ExpiresAt:O} is not after {now:O}");
        // Zero grace or zero refresh lead is allowed. Only negative values are refused.
        if (terms.GraceDays < 0 || terms.RefreshLeadDays < 0)
            throw new ArgumentException("grace and refresh lead cannot be negative");

        // Refresh the given number of days ahead of expiry, but never earlier than issuance.
        var refreshAt = terms.ExpiresAt.AddDays(-terms.RefreshLeadDays);
        // For example, expiry in 10 days with a 30-day lead gives a refresh 20 days in the past,
        // which is clamped to now so refresh is due at once.
        if (refreshAt < now) refreshAt = now;

        return new LicensePayload(
            LejVersion: 1,
            LicenseId: licenseId,
            IssuedAt: now,
            NotBefore: now - NotBeforeSlack,
            ExpiresAt: terms.ExpiresAt,
            GraceDays: terms.GraceDays,
            RefreshAfter: refreshAt,
            Organization: new LicensedOrganization(holder.OrganizationId, holder.OrganizationName, holder.TaxId),
            Installation: new LicensedInstallation(holder.InstallationId, holder.Fingerprint),
            Mode: terms.Mode,
            Plan: terms.Plan,
            Modules: Modules(terms.Extras),
            Limits: terms.Limits);
    }

    /// <summary>
    /// The module grant an extras list unlocks: core always on. Unknown entries throw instead
    /// of signing a misspelled module name.
    /// </summary>
    public static IReadOnlyList<string> Modules(IEnumerable<string> extras)
    {
        // Names are trimmed before checking, and blank or whitespace-only entries are dropped
        // rather than rejected.
        var asked = extras.Select(e => e.Trim()).Where(e => e.Length > 0).ToList();
        // Only the first unknown name is reported, and the whole build fails with it.
        if (asked.FirstOrDefault(m => !LicenseModules.Extras.Contains(m)) is { } unknown)
            throw new ArgumentException(
                $"unknown extra module '{unknown}'; known: {string.Join(", ", LicenseModules.Extras)}");
        // Core modules come first, then extras in request order with ordinal duplicates removed.
        return [.. LicenseModules.Core, .. asked.Distinct(StringComparer.Ordinal)];
    }
}
