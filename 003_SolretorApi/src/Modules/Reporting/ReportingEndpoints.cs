// 5.22 Reporting — a visão do dia (`day-view`) de um período.

namespace Solretor.Api.Modules.Reporting;

using Solretor.Api.Shared;

public static class ReportingEndpoints
{
    /// <summary>
    /// GET day-view for a given period, delegated entirely to DayViewService; callers need the
    /// report.read permission.
    /// </summary>
    public static void MapReporting(this RouteGroupBuilder api) =>
        api.MapGet("/reports/day-view", (string? period, DayViewService service, CancellationToken ct) => service.BuildAsync(period, ct))
            .WithTags("Reporting")
            .RequirePermission("report.read");
}
