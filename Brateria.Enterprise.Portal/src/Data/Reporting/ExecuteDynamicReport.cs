using System;
using System.Collections.Generic;
using Telerik.Reporting;
using Telerik.Reporting.Processing;
using Microsoft.EntityFrameworkCore;
using Brateria.Enterprise.Common.Structures;
using Microsoft.AspNetCore.Http.Extensions;

namespace Brateria.Enterprise.Portal.Data.Reporting;

/// <summary>
/// Describes a request to execute an operational report.
/// </summary>
public sealed record DynamicReportExecutionRequest
{
    /// <summary>
    /// Gets the current operational user context.
    /// </summary>
    public DynamicReportContext? Context { get; init; }

    /// <summary>
    /// Gets the export format.
    /// </summary>
    public DynamicReportExportFormat ExportFormat { get; init; }

    /// <summary>
    /// Gets the operational report identifier.
    /// </summary>
    public required string ReportId { get; init; }

    /// <summary>
    /// Gets the entered report parameters.
    /// </summary>
    public required IReadOnlyCollection<DynamicReportParameterValue> Parameters { get; init; }
}

/// <summary>
/// Contains the rendered report output.
/// </summary>
/// <param name="FileName">The export file name.</param>
/// <param name="DocumentBytes">The rendered document bytes.</param>
/// <param name="ContentType">The MIME type of the document.</param>
public sealed record DynamicReportExecutionResult
(
    string FileName,
    byte[] DocumentBytes,
    string ContentType
);

/// <summary>
/// Search filter for processed emails and files. Every field is optional, and a null or
/// whitespace-only value leaves that field unfiltered.
/// </summary>
public class ReportingGeneralSearchCriteria
{
    public int? ProcessId { get; set; }
    public string? Description { get; set; }
    public string? From { get; set; }
    public string? To { get; set; }
    public string? Subject { get; set; }
    public string? FileName { get; set; }
    public string? Workflow { get; set; }
    public string? Account { get; set; }

    /// <summary>
    /// Either bound of the processing-time window may be set alone. Each one on its own counts as a
    /// filter.
    /// </summary>
    public DateTime? StartProcessTime { get; set; }
    public DateTime? EndProcessTime { get; set; }

    /// <summary>
    /// True when at least one filter is set. Whitespace-only strings count as unset, so criteria
    /// holding only spaces report no filter.
    /// </summary>
    internal bool HasAnyFilter()
        => ProcessId != null || !string.IsNullOrWhiteSpace(Description) || !string.IsNullOrWhiteSpace(From)
           || !string.IsNullOrWhiteSpace(To) || !string.IsNullOrWhiteSpace(Subject)
           || !string.IsNullOrWhiteSpace(FileName) || !string.IsNullOrWhiteSpace(Workflow)
           || !string.IsNullOrWhiteSpace(Account) || StartProcessTime != null || EndProcessTime != null;
}
