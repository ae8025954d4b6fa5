/*
 * Holds the configuration XML and catalog JSON as full text, together with the ids and versions
 * they came from.
 */
using System;

namespace Brateria.Enterprise.Repository.Entities;

/// <summary>
/// The selection-list configuration and catalog a validation input was prepared with.
/// </summary>
public class SelectionListConfigurationSnapshot
{
    public Guid Id { get; set; }
    public Guid ConfigId { get; set; }
    public Guid ProfileId { get; set; }
    public string ProfileVersion { get; set; } = string.Empty;
    public string ProcessStepName { get; set; } = string.Empty;
    public string CatalogId { get; set; } = string.Empty;
    public string CatalogVersion { get; set; } = string.Empty;
    /// <summary>
    /// The catalog hash is kept as text beside CatalogJson.
    /// </summary>
    public string CatalogSha256 { get; set; } = string.Empty;
    public string CatalogJson { get; set; } = string.Empty;
    public string ConfigurationXml { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
}
