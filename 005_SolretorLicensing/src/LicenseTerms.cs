/*
 * Immutable license terms: expiry, plan, extras, limits, two day counts, and a mode defaulting to
 * LOCAL.
 */
using System;
using System.Collections.Generic;

namespace Solretor.Licensing
{
    public sealed record LicenseTerms(
        DateTimeOffset ExpiresAt,
        string Plan,
        IReadOnlyCollection<string> Extras,
        LicenseLimits Limits,
        int GraceDays,
        int RefreshLeadDays,
        string Mode = "LOCAL");
}
