/*
 * Records making up a terminal's landing payload: the unit, its operator list, the open register
 * shift if there is one, who is signed in, and counts of open service sessions and pending print
 * jobs.
 */
using System.ComponentModel.DataAnnotations;

namespace Solretor.Contracts;

public sealed record TerminalShiftResponse(
    string RegisterName,
    string OpenedByName,
    DateTimeOffset OpenedAt);

public sealed record TerminalSignedInResponse(
    string DisplayName,
    string RoleCode,
    DateTimeOffset SinceAt);

/// <summary>Whole landing payload of a terminal.</summary>
public sealed record TerminalWelcomeResponse(
    Guid RestaurantUnitId,
    string UnitName,
    IReadOnlyList<TerminalOperatorResponse> Operators,
    TerminalShiftResponse? Shift,
    CouvertAttractionResponse Attraction,
    TerminalSignedInResponse? SignedIn,
    int OpenServiceSessions,
    int PendingPrintJobs);

public sealed record TerminalOperatorResponse(
    string Login,
    string DisplayName,
    string RoleCode);
