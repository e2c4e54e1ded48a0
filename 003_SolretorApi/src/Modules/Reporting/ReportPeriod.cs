/*
 * Enum for the fixed periods a report can cover: today, week or month.
 */
namespace Solretor.Api.Modules.Reporting;

public enum ReportPeriod { Today, Week, Month }
