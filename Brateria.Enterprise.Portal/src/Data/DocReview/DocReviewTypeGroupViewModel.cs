/*
 * Holds one document-review type group with its flat list of tree document types, plus a filtered
 * copy for a searchable tree view. The constructor shows the full list with every parent node
 * expanded and nothing selected. ChangeValues stores the search text and switches FilteredDocTypes
 * between the full list and LoadFilteredData's result. That result is the matching leaf nodes
 * followed by all their ancestors, so each match can still be placed under its parents.
 */
using Brateria.Enterprise.Activities.Classification.Settings;
using Brateria.Enterprise.Activities.DocReview.Settings;

namespace Brateria.Enterprise.Portal.Data.DocReview;

public class DocReviewTypeGroupViewModel
{
    public DocReviewTypeGroupViewModel(DocReviewTypeGroup group, List<TreeDocType> treeDocTypes)
    {
        Group = group;
        TreeDocTypes = treeDocTypes;
        FilteredDocTypes = TreeDocTypes;
        // Every node with children starts expanded; Cast<object> fits the IEnumerable<object>
        // property.
        ExpandedItems = TreeDocTypes.Where(p => p.HasChildren).Cast<object>().ToList();
        SelectedTreeDocTypes = [];
    }

    public DocReviewTypeGroup Group { get; }

    /// <summary>
    /// Falls back to Name when DisplayName is null, empty or whitespace.
    /// </summary>
    public string? DisplayName => string.IsNullOrWhiteSpace(Group.DisplayName) ? Group.Name : Group.DisplayName;

    public List<TreeDocType> TreeDocTypes { get; }

    public IEnumerable<object> ExpandedItems { get; set; }

    public IEnumerable<object> SelectedTreeDocTypes { get; set; }

    public string? FilteredValue { get; set; }
    public IEnumerable<TreeDocType> FilteredDocTypes { get; private set; }

    public void ChangeValues(string input)
    {
        FilteredValue = input;
        // A filter applies only to input of two or more characters that is not all whitespace, so
        // "a" shows the full list and "ab" filters it.
        FilteredDocTypes = !string.IsNullOrWhiteSpace(input) && input.Length >= 2
            ? LoadFilteredData(input)
            : TreeDocTypes;
    }

    private IEnumerable<TreeDocType> LoadFilteredData(string filter)
    {
        var foundedParents = new List<TreeDocType>();
        // Matching is a case-insensitive substring test on DisplayName, and only leaf nodes
        // (HasChildren false) can match; matches are new copies of the nodes.
        var found = TreeDocTypes
            .Select(c => new TreeDocType
            {
                DisplayName = c.DisplayName,
                HasChildren = c.HasChildren,
                Id = c.Id,
                ParentIdValue = c.ParentIdValue,
                Text = c.Text
            })
            .Where(c => !c.HasChildren && c.DisplayName.ToLower().Contains(filter.ToLower()))
            .ToList();

        foreach (var typeKind in found)
        {
            var reverseParent = typeKind;
            // Climbs from the match to its root, where ParentIdValue is null; First throws if a
            // parent id is not in TreeDocTypes.
            while (reverseParent.ParentIdValue is not null)
            {
                reverseParent = TreeDocTypes.First(p => p.Id == reverseParent.ParentIdValue);
                // Ancestors are the original TreeDocTypes instances, so a parent shared by several
                // matches is added once.
                if (!foundedParents.Contains(reverseParent))
                    foundedParents.Add(reverseParent);
            }
        }

        // Ancestors go after all matched leaves in the returned list.
        if (foundedParents.Any())
            found.AddRange(foundedParents);
        return found;
    }
}
