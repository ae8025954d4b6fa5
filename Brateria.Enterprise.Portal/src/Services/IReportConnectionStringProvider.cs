/*
 * Declares choosing a connection string for a given DynamicReportContext.
 */
using Brateria.Enterprise.Portal.Data.Reporting;

namespace Brateria.Enterprise.Portal.Services;

public interface IReportConnectionStringProvider
{
    string GetConnectionString(DynamicReportContext context);
}
