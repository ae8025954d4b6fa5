/*
 * Declares report lookups within a DynamicReportContext: the list, one definition by id, and its
 * path; the last two may be null.
 */
using System.Collections.Generic;
using Brateria.Enterprise.Portal.Data.Reporting;

namespace Brateria.Enterprise.Portal.Services;

public interface IReportCatalogService
{
    IReadOnlyList<DynamicReportListItem> GetReports(DynamicReportContext context);

    DynamicReportDefinition? GetReportDefinition(DynamicReportContext context, string reportId);

    string? ResolveReportPath(DynamicReportContext context, string reportId);
}
