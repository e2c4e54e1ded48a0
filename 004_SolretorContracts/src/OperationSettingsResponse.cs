/*
 * Returns a unit's operation settings, keyed by UnitId, with every value non-nullable, unlike the
 * request.
 */
using System;

namespace Solretor.Contracts;

public sealed record OperationSettingsResponse(
    Guid UnitId,
    int ProductionSlaMinutes,
    bool ShowTableValues,
    [property: WireValues(typeof(KitchenNotices))] string KitchenNotice,
    decimal ServiceFeeRate);
