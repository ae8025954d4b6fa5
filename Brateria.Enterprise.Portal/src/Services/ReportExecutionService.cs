/*
 * Renders a catalog report to PDF or XLSX bytes. RenderReport resolves the file path and parameter
 * definitions through the catalog service and unpacks the package again. It then applies the
 * context's connection string, binds request values to the defined parameters, and runs Telerik's
 * ReportProcessor. The result carries a sanitized, timestamped file name, the document bytes and
 * the MIME type. An unknown report throws FileNotFoundException, and a missing required parameter
 * throws InvalidOperationException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Brateria.Enterprise.Core;
using Brateria.Enterprise.Portal.Data.Reporting;
using Telerik.Reporting;
using Telerik.Reporting.Processing;

namespace Brateria.Enterprise.Portal.Services;

public sealed class ReportExecutionService : IReportExecutionService
{
    /// <summary>
    /// Replaces each character outside ASCII letters, digits, underscore and hyphen.
    /// </summary>
    private static readonly Regex _fileNameSanitizer = new("[^a-zA-Z0-9_\\-]", RegexOptions.Compiled);

    private readonly IReportCatalogService _reportCatalogService;
    private readonly IReportConnectionStringProvider _connectionStringProvider;

    public ReportExecutionService(
        IReportCatalogService reportCatalogService,
        IReportConnectionStringProvider connectionStringProvider)
    {
        _reportCatalogService = reportCatalogService;
        _connectionStringProvider = connectionStringProvider;
    }

    public DynamicReportExecutionResult RenderPdf(DynamicReportExecutionRequest request)
    {
        // The with expression copies the record, so the caller's request keeps its original
        // format.
        return RenderReport(request with
        {
            ExportFormat = DynamicReportExportFormat.Pdf
        });
    }

    public DynamicReportExecutionResult RenderReport(DynamicReportExecutionRequest request)
    {
        // A null Context becomes the enum's zero value through GetValueOrDefault.
        var reportPath = _reportCatalogService.ResolveReportPath(request.Context.GetValueOrDefault(), request.ReportId)
            ?? throw new FileNotFoundException($"Report '{request.ReportId}' was not found.");

        // This second lookup unpacks the file again to read parameter definitions. Both lookups
        // must succeed before rendering.
        var reportDefinition = _reportCatalogService.GetReportDefinition(request.Context.GetValueOrDefault(), request.ReportId)
            ?? throw new FileNotFoundException($"Report '{request.ReportId}' was not found.");

        var reportPackager = new ReportPackager();
        using var sourceStream = File.OpenRead(reportPath);
        var report = (Report)reportPackager.UnpackageDocument(sourceStream);

        var connectionString = _connectionStringProvider.GetConnectionString(request.Context.GetValueOrDefault());
        new Importer(null, false).Reporting_SetConnectionString(report, connectionString);

        var reportSource = new InstanceReportSource
        {
            ReportDocument = report
        };

        AddParameters(reportSource, reportDefinition, request.Parameters);

        var format = GetExportFormat(request.ExportFormat);
        var reportProcessor = new ReportProcessor();
        // An empty device-info table leaves the renderer's settings at their defaults.
        var result = reportProcessor.RenderReport(format.TelerikFormat, reportSource, new Hashtable());

        return new DynamicReportExecutionResult(
            BuildOutputFileName(request.ReportId, format.FileExtension),
            result.DocumentBytes,
            format.ContentType);
    }

    private static void AddParameters(
        InstanceReportSource reportSource,
        DynamicReportDefinition reportDefinition,
        IReadOnlyCollection<DynamicReportParameterValue> parameterValues)
    {
        // Names are matched ignoring case. Two request values whose names differ only by case make
        // ToDictionary throw ArgumentException.
        var valuesByName = parameterValues.ToDictionary(
            value => value.Name,
            value => value.Value,
            StringComparer.OrdinalIgnoreCase);

        foreach (var parameterDefinition in reportDefinition.Parameters)
        {
            var hasValue = valuesByName.TryGetValue(parameterDefinition.Name, out var value);
            // An absent value, and an explicit null, both fall back to the definition's default.
            value ??= parameterDefinition.DefaultValue;
            value = NormalizeParameterValue(parameterDefinition, value);

            if (value is null && parameterDefinition.Required)
            {
                throw new InvalidOperationException($"Report parameter '{parameterDefinition.Name}' is required.");
            }

            // A parameter is passed on when the request named it or a value exists. An optional
            // parameter that is absent and has a null default is left out, so the report uses its
            // own setting.
            if (hasValue || value is not null)
            {
                reportSource.Parameters.Add(new Telerik.Reporting.Parameter(parameterDefinition.Name, value));
            }
        }
    }

    private static object? NormalizeParameterValue(DynamicReportParameterDefinition definition, object? value)
    {
        if (value is null)
        {
            return null;
        }

        if (value is not string rawValue)
        {
            return value;
        }

        // Blank text becomes null only when nulls are allowed. Otherwise it goes on to parsing,
        // and for a single value the unparsed string is kept.
        if (string.IsNullOrWhiteSpace(rawValue) && definition.AllowNull)
        {
            return null;
        }

        if (definition.MultiValue)
        {
            // For example, "1, 2,,3" for an Integer parameter splits to "1", "2" and "3" and
            // becomes an int array. One bad item makes Parse throw FormatException, unlike the
            // single-value path.
            var items = rawValue
                .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

            return definition.Type switch
            {
                DynamicReportParameterType.Integer => items.Select(item => int.Parse(item, CultureInfo.InvariantCulture)).ToArray(),
                DynamicReportParameterType.Float => items.Select(item => double.Parse(item, CultureInfo.InvariantCulture)).ToArray(),
                DynamicReportParameterType.DateTime => items.Select(item => DateTime.Parse(item, CultureInfo.CurrentCulture)).ToArray(),
                DynamicReportParameterType.Boolean => items.Select(bool.Parse).ToArray(),
                _ => items
            };
        }

        // Single values use TryParse and keep the original string when parsing fails. Numbers
        // parse with the invariant culture, while dates use the current culture.
        return definition.Type switch
        {
            DynamicReportParameterType.Integer => int.TryParse(rawValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var intValue) ? intValue : value,
            DynamicReportParameterType.Float => double.TryParse(rawValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var floatValue) ? floatValue : value,
            DynamicReportParameterType.DateTime => DateTime.TryParse(rawValue, CultureInfo.CurrentCulture, DateTimeStyles.None, out var dateValue) ? dateValue : value,
            DynamicReportParameterType.Boolean => bool.TryParse(rawValue, out var boolValue) ? boolValue : value,
            _ => rawValue
        };
    }

    private static ReportExportFormat GetExportFormat(DynamicReportExportFormat format)
    {
        // Any format other than Excel renders as PDF.
        return format == DynamicReportExportFormat.Excel
            ? new ReportExportFormat("XLSX", "xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet")
            : new ReportExportFormat("PDF", "pdf", "application/pdf");
    }

    private static string BuildOutputFileName(string reportId, string extension)
    {
        // For example, report id "Sales Report.trdp" becomes "Sales_Report_" followed by the local
        // yyyyMMddHHmmss timestamp and ".pdf".
        var safeName = _fileNameSanitizer.Replace(Path.GetFileNameWithoutExtension(reportId), "_");
        return $"{safeName}_{DateTime.Now:yyyyMMddHHmmss}.{extension}";
    }

    /// <summary>
    /// Pairs the Telerik renderer name with the output file extension and the MIME type sent to the
    /// client.
    /// </summary>
    private sealed record ReportExportFormat(string TelerikFormat, string FileExtension, string ContentType);
}
