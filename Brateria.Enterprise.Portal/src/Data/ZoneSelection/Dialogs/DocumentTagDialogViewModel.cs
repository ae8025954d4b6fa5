/*
 * Backs a tag picker where Tags holds the chosen tags and Items the offered choices, both kept
 * sorted. Free text is added to both lists and removal deletes from both; removal requests are
 * limited to non-predefined tags and reported to an optional callback.
 */
using Microsoft.Extensions.Localization;
using Brateria.Enterprise.Portal.Pages;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Portal.Data.ZoneSelection.Dialogs;

namespace Brateria.Enterprise.Portal.Data.ZoneSelection.Dialogs;

public class DocumentTagDialogViewModel
{
    private List<string> _items;

    public DocumentTagDialogViewModel(List<string> predefinedTags, List<string> tags,
        List<string> customTags, IStringLocalizer<ZoneSelectionBatch> localizer, Action closeAction,
        Action<string> removeTagAction = null)
    {
        // Tags is a new list, so later additions and removals leave the caller's list unchanged.
        Tags = new List<string>();
        Tags.AddRange(tags);
        Tags.Sort();

        CloseAction = closeAction;
        RemoveTagAction = removeTagAction;
        Localize = localizer;
        _predefinedTags = predefinedTags;

        // Predefined and custom tags are appended as given, duplicates included; current tags are
        // added only when missing, compared by exact case.
        Items.AddRange(_predefinedTags);
        Items.AddRange(customTags);
        foreach (string tag in tags)
        {
            if (!Items.Contains(tag))
                Items.Add(tag);
        }

        Items.Sort();
       
    }
    private IStringLocalizer<ZoneSelectionBatch> Localize { get; set; }
    private List<string> _predefinedTags { get; set; }
    public List<string> Tags { get; set; }
    public string DescriptionValue { get; set; }
    public List<string> Items
    {
        get
        {
            if (_items == null)
            {
                _items = new List<string>();
            }

            return _items;
        }
        set => _items = value;
    }
    /// <summary>
    /// Reads the field so the list is not created; false until Items holds an entry.
    /// </summary>
    public bool ItemsVisibility => _items != null && _items.Count > 0;
    public void AddFreeText()
    {

        // Tags ignores case when checking for duplicates but Items does not: with both holding
        // "Invoice", typing "invoice" leaves Tags alone yet adds it to Items.
        if (!string.IsNullOrWhiteSpace(DescriptionValue) && Tags.Any(p => p.Equals(DescriptionValue, StringComparison.OrdinalIgnoreCase)) == false)
        {
            Tags.Add(DescriptionValue);
            // Reassigns a fresh copy so the property holds a new list reference after the change.
            Tags = new List<string>(Tags);
        }
        if (!string.IsNullOrWhiteSpace(DescriptionValue) && Items.Any(p => p.Equals(DescriptionValue)) == false)
        {
            Items.Add(DescriptionValue);
            Items = new List<string>(Items);
        }
        DescriptionValue = "";
        Items.Sort();
        Tags.Sort();

    }

    public void RemoveTag(string tagToRemove)
    {
        if (string.IsNullOrWhiteSpace(tagToRemove))
        {
            return;
        }

        // Removes only the first case-insensitive match from each list.
        var itemToRemove = Items.FirstOrDefault(item =>
            string.Equals(item, tagToRemove, StringComparison.OrdinalIgnoreCase));

        if (itemToRemove != null)
        {
            Items.Remove(itemToRemove);
            Items = new List<string>(Items);
        }

        var tagInList = Tags.FirstOrDefault(tag => string.Equals(tag, tagToRemove, StringComparison.OrdinalIgnoreCase));
        if (tagInList != null)
        {
            Tags.Remove(tagInList);
            Tags = new List<string>(Tags);
        }
    }
    internal Action CloseAction { get; set; }
    internal Action<string> RemoveTagAction { get; set; }

    public bool CanRemoveTag(string tag)
    {
        // Needs a removal callback, a non-blank tag and a tag matching no predefined tag, ignoring
        // case.
        return RemoveTagAction != null && !string.IsNullOrWhiteSpace(tag) && IsPredefineTag(tag) == false;
    }

    public void RequestTagRemoval(string tag)
    {
        if (!CanRemoveTag(tag))
        {
            return;
        }

        // The local lists change before the callback is told.
        RemoveTag(tag);
        RemoveTagAction?.Invoke(tag);
    }

    private bool IsPredefineTag(string tag)
    {
        return _predefinedTags.Any(p => p.Equals(tag, StringComparison.OrdinalIgnoreCase));
    }

}
