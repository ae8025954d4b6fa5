/*
 * Tracks which catalog repository is chosen, starting with the first entry.
 */
using Brateria.Enterprise.Portal.Data.Inventory;

namespace Brateria.Enterprise.Portal.Services;

public sealed class InventoryRepositorySelection
{
    private readonly IInventoryRepositoryCatalog _catalog;
    private string? _selectedName;

    public InventoryRepositorySelection(IInventoryRepositoryCatalog catalog)
    {
        _catalog = catalog;
        _selectedName = catalog.Repositories.FirstOrDefault()?.Name;
    }

    public IReadOnlyList<InventoryRepositoryItem> Repositories => _catalog.Repositories;

    public string? SelectedName
    {
        get => CurrentRepository?.Name;
        set => Select(value);
    }

    public InventoryRepositoryItem? CurrentRepository => _catalog.Find(_selectedName) ?? _catalog.Repositories.FirstOrDefault();

    public void Select(string? name)
    {
        // An unknown name stores null, so CurrentRepository falls back to the first entry, the
        // same as selecting a blank name.
        _selectedName = _catalog.Find(name)?.Name;
    }
}
