/*
 * Returns a stored unit, adding Id and Active to the request's fields.
 */
using System;

namespace Solretor.Contracts;

public sealed record UnitResponse(
    Guid Id,
    string Slug,
    string Name,
    string Timezone,
    string Currency,
    decimal ServiceFeeRate,
    bool Active);
