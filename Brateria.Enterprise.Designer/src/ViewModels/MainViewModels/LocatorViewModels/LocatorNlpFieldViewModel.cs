/*
 * Tree node for editing one NLP locator field: name, enabled flag and minimum confidence. Each
 * setter writes through to LocatorField and raises change notification only when the value
 * changes. LocatorFields is the list that renames are checked against, so that no two fields in it
 * share a name.
 */
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.UI.Gui;
using System.Collections.Generic;
using System.Linq;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels;
public class LocatorNlpFieldViewModel : TreeViewItemViewModel
{
    public LocatorNlpFieldViewModel(INlpLocatorField field, List<INlpLocatorField> fields, TreeViewItemViewModel parent)
        : base(parent, false)
    {
        LocatorField = field;
        LocatorFields = fields;
    }

    public INlpLocatorField LocatorField { get; set; }

    public List<INlpLocatorField> LocatorFields { get; set; }

    public override string Name
    {
        get
        {
            return LocatorField.Name;
        }
        set
        {
            // Refuses blank names, the current name, and names already in LocatorFields. The
            // ordinal, case-sensitive comparison lets "Total" and "total" both exist.
            if (!string.IsNullOrWhiteSpace(value) && !LocatorField.Name.Equals(value) && !LocatorFields.Any(p => p.Name.Equals(value, System.StringComparison.Ordinal)))
            {
                LocatorField.Name = value;
                OnPropertyChanged("Name");
            }
        }

    }

    public bool IsEnabled
    {
        get
        {
            return LocatorField.IsEnabled;
        }
        set
        {
            if (LocatorField.IsEnabled != value)
            {
                LocatorField.IsEnabled = value;
                OnPropertyChanged("IsEnabled");
            }
        }
    }

    public int MinConfidence
    {
        get
        {
            return LocatorField.MinConfidence;
        }
        set
        {
            if (LocatorField.MinConfidence != value)
            {
                LocatorField.MinConfidence = value;
                OnPropertyChanged("MinConfidence");
            }
        }
    }

}
