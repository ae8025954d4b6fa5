/*
 * Backs a dialog listing blacklist, whitelist and refusal ground changes, with one zero-based
 * pagination state shared by all three lists. Filter methods treat a null list as empty, narrow by
 * search text and sort by DocumentName, and paginated methods rerun the filter and slice it.
 * TotalCount changes only through UpdateTotalCount or its setter, so it must be refreshed for the
 * active tab and search text for TotalPages and the navigation clamping to match what is shown.
 * Select-all checks and toggles touch only the visible page, while GetSelectedCount spans the full
 * lists.
 */
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Portal.Data.ZoneSelection.Dialogs;

public class BwListingChangesDetailsDialogViewModel
{
    public bool IsVisible { get; set; }
    public int PageSize { get; set; } = 10;
    public int PageNumber { get; set; } = 0;
    public int InputPage { get; set; } = 1;
    public int TotalCount { get; set; }
    public bool IsEditingPage { get; set; } = false;

    public List<BwListingChange> BlacklistChanges { get; set; } = new();
    public List<BwListingChange> WhitelistChanges { get; set; } = new();
    public List<BwListingChange> RefusalGroundChanges { get; set; } = new();


    /// <summary>
    /// This is the zero-based index of the last page, not a page count: 25 items at PageSize 10
    /// give (25 - 1) / 10 = 2, so pages 0 to 2. PageSize must be positive whenever TotalCount is
    /// above zero.
    /// </summary>
    public int TotalPages => TotalCount > 0 ? (TotalCount - 1) / PageSize : 0;

    public List<int> PageSizes { get; } = new List<int> { 5, 10, 20, 50, 100 };


    public void InitializePagination()
    {
        PageNumber = 0;
        IsEditingPage = false;
        InputPage = 1;
    }

    /// <summary>
    /// Takes a one-based page and clamps it into 0..TotalPages: with TotalPages 2, page 5 becomes 2
    /// and page 0 becomes 0.
    /// </summary>
    public void GoToPage(int page)
    {
        int newPage = Math.Max(0, Math.Min(page - 1, TotalPages));
        PageNumber = newPage;
    }

    public void PreviousPage()
    {
        if (PageNumber > 0)
        {
            PageNumber--;
        }
    }

    public void NextPage()
    {
        if (PageNumber < TotalPages)
        {
            PageNumber++;
        }
    }

    /// <summary>
    /// Seeds the edit box with the current page in one-based form, which SubmitPageEdit converts
    /// back.
    /// </summary>
    public void EnablePageEdit()
    {
        IsEditingPage = true;
        InputPage = PageNumber + 1;
    }

    public void SubmitPageEdit()
    {
        IsEditingPage = false;
        // Clamps the typed one-based page into 1..TotalPages + 1 before converting it: typing 9
        // with TotalPages 2 lands on PageNumber 2.
        int newPage = Math.Max(1, Math.Min(InputPage, TotalPages + 1));
        PageNumber = newPage - 1;
    }

    public void CancelPageEdit()
    {
        IsEditingPage = false;
    }

    public void ChangePageSize(int newPageSize)
    {
        // Returns to the first page because the old offset may point past the end under the new
        // size.
        PageSize = newPageSize;
        PageNumber = 0;
    }

    public void ResetToFirstPage()
    {
        PageNumber = 0;
    }

    /// <summary>
    /// Only Term is matched, ignoring case; blank or whitespace search text returns every entry.
    /// </summary>
    public IEnumerable<BwListingChange> GetFilteredBlacklistChanges(string searchText = "")
    {
        var filtered = BlacklistChanges ?? new List<BwListingChange>();

        if (!string.IsNullOrWhiteSpace(searchText))
        {
            filtered = filtered
                .Where(c => c.Term.Contains(searchText, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        // Sorting by DocumentName gives the page slicing a repeatable order, and ties keep their
        // list order.
        var result = filtered.OrderBy(c => c.DocumentName).ToList();

        return result;
    }

    public IEnumerable<BwListingChange> GetFilteredWhitelistChanges(string searchText = "")
    {
        var filtered = WhitelistChanges ?? new List<BwListingChange>();

        if (!string.IsNullOrWhiteSpace(searchText))
        {
            // Also matches the description text, skipping entries whose description is blank.
            filtered = filtered
                .Where(c => c.Term.Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
                           (!string.IsNullOrWhiteSpace(c.DescriptionValue) && c.DescriptionValue.Contains(searchText, StringComparison.OrdinalIgnoreCase)))
                .ToList();
        }

        var result = filtered.OrderBy(c => c.DocumentName).ToList();

        return result;
    }

    public IEnumerable<BwListingChange> GetFilteredRefusalGroundChanges(string searchText = "")
    {
        var filtered = RefusalGroundChanges ?? new List<BwListingChange>();

        if (!string.IsNullOrWhiteSpace(searchText))
        {
            // Matches Term, either description value or DocumentName, each ignoring case and
            // skipping blank fields.
            filtered = filtered
                .Where(c => c.Term.Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
                           (!string.IsNullOrWhiteSpace(c.ExistingDescriptionValue) && c.ExistingDescriptionValue.Contains(searchText, StringComparison.OrdinalIgnoreCase)) ||
                           (!string.IsNullOrWhiteSpace(c.NewDescriptionValue) && c.NewDescriptionValue.Contains(searchText, StringComparison.OrdinalIgnoreCase)) ||
                           (!string.IsNullOrWhiteSpace(c.DocumentName) && c.DocumentName.Contains(searchText, StringComparison.OrdinalIgnoreCase)))
                .ToList();
        }

        var result = filtered.OrderBy(c => c.DocumentName).ToList();

        return result;
    }

    public IEnumerable<BwListingChange> GetPaginatedBlacklistChanges(string searchText = "")
    {
        var filtered = GetFilteredBlacklistChanges(searchText);
        // Skips the earlier pages and takes one page: PageNumber 2 with PageSize 10 yields the
        // 21st to 30th filtered entries.
        return filtered.Skip(PageNumber * PageSize).Take(PageSize);
    }

    public IEnumerable<BwListingChange> GetPaginatedWhitelistChanges(string searchText = "")
    {
        var filtered = GetFilteredWhitelistChanges(searchText);
        return filtered.Skip(PageNumber * PageSize).Take(PageSize);
    }

    public IEnumerable<BwListingChange> GetPaginatedRefusalGroundChanges(string searchText = "")
    {
        var filtered = GetFilteredRefusalGroundChanges(searchText);
        return filtered.Skip(PageNumber * PageSize).Take(PageSize);
    }

    public void UpdateTotalCount(string activeTab, string searchText = "")
    {
        // Any tab name other than "blacklist" or "refusalground", matched by exact case, counts
        // the whitelist.
        if (activeTab == "blacklist")
        {
            TotalCount = GetFilteredBlacklistChanges(searchText).Count();
        }
        else if (activeTab == "refusalground")
        {
            TotalCount = GetFilteredRefusalGroundChanges(searchText).Count();
        }
        else
        {
            TotalCount = GetFilteredWhitelistChanges(searchText).Count();
        }
    }

    public int GetCurrentTotalCount(string activeTab, string searchText = "")
    {
        return activeTab switch
        {
            "blacklist" => GetFilteredBlacklistChanges(searchText).Count(),
            "refusalground" => GetFilteredRefusalGroundChanges(searchText).Count(),
            _ => GetFilteredWhitelistChanges(searchText).Count()
        };
    }

    public bool IsAllBlacklistSelected(string searchText = "")
    {
        var paginated = GetPaginatedBlacklistChanges(searchText).ToList();

        // An empty page reports false rather than the true that All gives on no items.
        if (paginated.Any())
        {
            return paginated.All(c => c.IsSelected);
        }

        return false;
    }

    public bool IsAllWhitelistSelected(string searchText = "")
    {
        var paginated = GetPaginatedWhitelistChanges(searchText).ToList();

        if (paginated.Any())
        {
            return paginated.All(c => c.IsSelected);
        }

        return false;
    }

    public bool IsAllRefusalGroundSelected(string searchText = "")
    {
        var paginated = GetPaginatedRefusalGroundChanges(searchText).ToList();

        if (paginated.Any())
        {
            return paginated.All(c => c.IsSelected);
        }

        return false;
    }

    public void ToggleAllBlacklist(bool isSelected, string searchText = "")
    {
        // Only entries on the current page under the current search change; entries on other pages
        // keep their selection.
        foreach (var change in GetPaginatedBlacklistChanges(searchText))
        {
            change.IsSelected = isSelected;
        }
    }

    public void ToggleAllWhitelist(bool isSelected, string searchText = "")
    {
        foreach (var change in GetPaginatedWhitelistChanges(searchText))
        {
            change.IsSelected = isSelected;
        }
    }

    public void ToggleAllRefusalGround(bool isSelected, string searchText = "")
    {
        foreach (var change in GetPaginatedRefusalGroundChanges(searchText))
        {
            change.IsSelected = isSelected;
        }
    }

    public int GetSelectedCount()
    {
        // Ignores search text and page, so selections on other pages count; a null list counts as
        // zero.
        int blacklistSelected = BlacklistChanges?.Count(c => c.IsSelected) ?? 0;
        int whitelistSelected = WhitelistChanges?.Count(c => c.IsSelected) ?? 0;
        int refusalGroundSelected = RefusalGroundChanges?.Count(c => c.IsSelected) ?? 0;

        return blacklistSelected + whitelistSelected + refusalGroundSelected;
    }
}

/// <summary>
/// Term and DescriptionValue read through Alternative, so it must be set before either is read.
/// </summary>
public class BwListingChange
{
    public IAlternative Alternative { get; set; }
    public bool IsSelected { get; set; }
    public string DocumentName { get; set; }

    public string Term => Alternative.Value;
    public string DescriptionValue => Alternative.DescriptionValue;
    public string ExistingDescriptionValue { get; set; }
    public string NewDescriptionValue { get; set; }

    /// <summary>
    /// One-based form of Alternative.PageIndex, unrelated to the dialog's pagination PageNumber.
    /// </summary>
    public int PageNumber => Alternative.PageIndex + 1;
}
