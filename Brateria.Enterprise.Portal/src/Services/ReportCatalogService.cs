/*
 * Lists .trdp report packages from a context-specific folder and unpacks each with Telerik's
 * ReportPackager to read its display name and parameter definitions. The inventory context reads
 * the InventoryReportSrcFolder setting, and other contexts read ReportSrcFolder. If that folder is
 * missing, an InventoryReports or Reports folder under the web root is tried. Report ids are file
 * names without extension, matched case-insensitively. Nothing is cached, so every call enumerates
 * the folder and unpacks files again.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Brateria.Enterprise.Portal.Data.Reporting;
using Telerik.Reporting;

namespace Brateria.Enterprise.Portal.Services;

public sealed class ReportCatalogService : IReportCatalogService
{
    private readonly IConfiguration _configuration;
    private readonly IWebHostEnvironment _environment;

    public ReportCatalogService(
        IConfiguration configuration,
        IWebHostEnvironment environment)
    {
        _configuration = configuration;
        _environment = environment;
    }

    public IReadOnlyList<DynamicReportListItem> GetReports(DynamicReportContext context)
    {
        // A missing or unset folder yields an empty list instead of an exception.
        var folder = ResolveReportFolder(context);
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            return System.Array.Empty<DynamicReportListItem>();
        }

        // Only the top directory is searched, and files are ordered by name ignoring case.
        // Packages that fail to load turn into null in TryCreateReportListItem and are filtered
        // out here.
        return Directory.EnumerateFiles(folder, "*.trdp", SearchOption.TopDirectoryOnly)
            .OrderBy(Path.GetFileNameWithoutExtension, System.StringComparer.OrdinalIgnoreCase)
            .Select(file => TryCreateReportListItem(file))
            .Where(item => item is not null)
            .Cast<DynamicReportListItem>()
            .ToList();
    }

    public DynamicReportDefinition? GetReportDefinition(DynamicReportContext context, string reportId)
    {
        var path = ResolveReportPath(context, reportId);
        if (path is null)
        {
            return null;
        }

        // Unlike GetReports, a package that fails to unpack throws from here instead of being
        // skipped.
        var report = LoadReport(path);
        return new DynamicReportDefinition
        {
            Report = CreateReportListItem(path, report),
            Parameters = report.ReportParameters
                .Cast<ReportParameter>()
                .Select(CreateParameterDefinition)
                .ToList()
        };
    }

    public string? ResolveReportPath(DynamicReportContext context, string reportId)
    {
        if (string.IsNullOrWhiteSpace(reportId))
        {
            return null;
        }

        // Directory parts and any extension are stripped, so "sub/Sales.trdp" becomes "Sales". The
        // returned path is always one of the files enumerated in the report folder.
        var safeReportId = Path.GetFileNameWithoutExtension(reportId);
        var folder = ResolveReportFolder(context);
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            return null;
        }

        // Returns null when no file name matches. If several match, the first enumerated one wins.
        return Directory.EnumerateFiles(folder, "*.trdp", SearchOption.TopDirectoryOnly)
            .FirstOrDefault(file => Path.GetFileNameWithoutExtension(file)
                .Equals(safeReportId, System.StringComparison.OrdinalIgnoreCase));
    }

    private string? ResolveReportFolder(DynamicReportContext context)
    {
        var configuredFolder = context == DynamicReportContext.InventoryReporting
            ? _configuration["InventoryReportSrcFolder"]
            : _configuration["ReportSrcFolder"];

        if (!string.IsNullOrWhiteSpace(configuredFolder) && Directory.Exists(configuredFolder))
        {
            return configuredFolder;
        }

        var webRoot = _environment.WebRootPath;
        if (string.IsNullOrWhiteSpace(webRoot))
        {
            // With no web root, the configured value is returned even though that folder does not
            // exist. Callers check Directory.Exists themselves.
            return configuredFolder;
        }

        var fallbackFolder = context == DynamicReportContext.InventoryReporting
            ? Path.Combine(webRoot, "InventoryReports")
            : Path.Combine(webRoot, "Reports");

        // For example, if ReportSrcFolder points to a missing folder and wwwroot/Reports exists,
        // the web-root folder is used.
        return Directory.Exists(fallbackFolder) ? fallbackFolder : configuredFolder;
    }

    private static DynamicReportListItem? TryCreateReportListItem(string reportPath)
    {
        try
        {
            var report = LoadReport(reportPath);
            return CreateReportListItem(reportPath, report);
        }
        catch
        {
            return null;
        }
    }

    private static DynamicReportListItem CreateReportListItem(string reportPath, Report report)
    {
        var reportId = Path.GetFileNameWithoutExtension(reportPath);
        return new DynamicReportListItem
        {
            Id = reportId,
            DisplayName = string.IsNullOrWhiteSpace(report.Name) ? reportId : report.Name,
            FileName = Path.GetFileName(reportPath)
        };
    }

    private static DynamicReportParameterDefinition CreateParameterDefinition(ReportParameter parameter)
    {
        var parameterType = MapParameterType(parameter.Type);
        return new DynamicReportParameterDefinition
        {
            Name = parameter.Name,
            Label = string.IsNullOrWhiteSpace(parameter.Text) ? parameter.Name : parameter.Text,
            Type = parameterType,
            Visible = parameter.Visible,
            AllowNull = parameter.AllowNull,
            AllowBlank = parameter.AllowBlank,
            Required = !parameter.AllowNull && (parameterType != DynamicReportParameterType.String || !parameter.AllowBlank),
            MultiValue = parameter.MultiValue,
            DefaultValue = parameter.Value
        };
    }

    private static DynamicReportParameterType MapParameterType(ReportParameterType type)
    {
        return type switch
        {
            ReportParameterType.Boolean => DynamicReportParameterType.Boolean,
            ReportParameterType.DateTime => DynamicReportParameterType.DateTime,
            ReportParameterType.Integer => DynamicReportParameterType.Integer,
            ReportParameterType.Float => DynamicReportParameterType.Float,
            _ => DynamicReportParameterType.String
        };
    }

    private static Report LoadReport(string reportPath)
    {
        var reportPackager = new ReportPackager();
        // The file stream is disposed after unpacking, when the method returns.
        using var sourceStream = File.OpenRead(reportPath);
        return (Report)reportPackager.UnpackageDocument(sourceStream);
    }
}
