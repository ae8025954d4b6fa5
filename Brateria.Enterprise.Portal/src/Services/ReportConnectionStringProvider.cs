/*
 * Picks the database connection string for rendering reports. The inventory context uses the
 * currently selected inventory repository, and other contexts use portal configuration. A null or
 * blank result throws InvalidOperationException, so callers never receive an empty string.
 */
using System;
using Microsoft.Extensions.Configuration;
using Brateria.Enterprise.Portal.Data.Reporting;

namespace Brateria.Enterprise.Portal.Services;

public sealed class ReportConnectionStringProvider : IReportConnectionStringProvider
{
    private readonly IConfiguration _configuration;
    private readonly InventoryRepositorySelection _inventoryRepositorySelection;

    public ReportConnectionStringProvider(
        IConfiguration configuration,
        InventoryRepositorySelection inventoryRepositorySelection)
    {
        _configuration = configuration;
        _inventoryRepositorySelection = inventoryRepositorySelection;
    }

    public string GetConnectionString(DynamicReportContext context)
    {
        // If no inventory repository is selected, the null-conditional yields null and the check
        // below throws.
        var connectionString = context == DynamicReportContext.InventoryReporting
            ? _inventoryRepositorySelection.CurrentRepository?.ConnectionString
            : GetPortalConnectionString();

        if (string.IsNullOrWhiteSpace(connectionString))
        {
            throw new InvalidOperationException("No report database connection string is configured.");
        }

        return connectionString;
    }

    private string? GetPortalConnectionString()
    {
        // Lookup order: the Brateria connection string first, then DefaultConnection when Brateria
        // is absent.
        return _configuration.GetConnectionString("Brateria")
            ?? _configuration["ConnectionStrings:Brateria"]
            ?? _configuration.GetConnectionString("DefaultConnection");
    }
}
