namespace Brateria.Enterprise.Portal.Services.SelectionList
{
    /// <summary>An inventory that can be chosen as an access label.</summary>
    public sealed record InventoryAccessLabelChoice(
        Guid Id,
        Guid InventoryId,
        int TenantId,
        string? Repository,
        string? Name)
    {
        /// <summary>Repository and name, separated by a dash, for selection surfaces.</summary>
        public string DisplayName => $"{Repository} — {Name}";
    }

    /// <summary>An access label in use, with the number of folders and the roles that use it.</summary>
    public sealed record InventoryAccessLabelUsage(
        Guid Id,
        string? Name,
        int FolderCount,
        IReadOnlyList<string> Roles);

    /// <summary>An access label value of a folder.</summary>
    public sealed record FolderAccessLabelValue(long Id, string? Label);
}
