/*
 * Declares rendering one report from a request into an execution result.
 */
using Brateria.Enterprise.Portal.Data.Reporting;

namespace Brateria.Enterprise.Portal.Services;

public interface IReportExecutionService
{
    DynamicReportExecutionResult RenderReport(DynamicReportExecutionRequest request);
}
