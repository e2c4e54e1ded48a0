/*
 * Records reporting whether the public menu is enabled and the outcome of publishing it, and a
 * request that carries only the enabled flag.
 */
using System;
using System.Collections.Generic;

namespace Solretor.Contracts;

public sealed record PublicMenuStatusResponse(
    bool Enabled,
    string? Url,
    IReadOnlyList<string>? QrModules,
    DateTimeOffset? PublishedAt,
    DateTimeOffset? LastAttemptAt,
    string? LastError);

public sealed record PublicMenuRequest(
    bool Enabled);
