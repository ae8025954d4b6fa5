/*
 * Plain data shapes for editing a selection-list inventory entry and for the tenant, profile and
 * folder-label choices offered alongside it.
 */
using System;

namespace Brateria.Enterprise.Portal.Services.SelectionList;

public sealed class SelectionListInventoryEdit
{
    public Guid Id { get; set; }
    public int TenantId { get; set; }
    public Guid ConfigId { get; set; }
    public Guid ProfileId { get; set; }
    /// <summary>
    /// Empty when no profile is set; otherwise "ConfigId/ProfileId", the same format as
    /// SelectionListProfileChoice.Key, so an edit row and a profile choice with equal IDs give
    /// equal strings.
    /// </summary>
    public string ProfileKey => ProfileId == Guid.Empty ? "" : ConfigId + "/" + ProfileId;
    public bool IsEnabled { get; set; }
    public string RepositoryName { get; set; } = "";
    public string TenantName { get; set; } = "";
    public string ProfileName { get; set; } = "";
}
public sealed record SelectionListTenantChoice(int Id, string Name);
public sealed record SelectionListProfileChoice(Guid ConfigId, Guid ProfileId, string Name)
{
    public string Key => ConfigId + "/" + ProfileId;
}
public sealed record SelectionListFolderLabel(long Id, string Source, string Path, string Label);
