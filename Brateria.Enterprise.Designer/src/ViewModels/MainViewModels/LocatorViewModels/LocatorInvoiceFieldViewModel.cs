/*
 * Tree node for editing one invoice locator field. Each property reads from LocatorField and
 * writes back to it, raising change notification only when the stored value changes. LocatorFields
 * is the list of fields that is checked so a rename cannot reuse a name already taken.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.UI.Gui;
using System.Collections.Generic;
using System.Linq;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels;
public class LocatorInvoiceFieldViewModel : TreeViewItemViewModel
{
    public LocatorInvoiceFieldViewModel(IInvoiceLocatorField field, List<IInvoiceLocatorField> fields, TreeViewItemViewModel parent)
        : base(parent, false)
    {
        LocatorField = field;
        LocatorFields = fields;
    }

    public IInvoiceLocatorField LocatorField { get; set; }

    public List<IInvoiceLocatorField> LocatorFields { get; set; }

    public override string Name
    {
        get
        {
            return LocatorField.Name;
        }
        set
        {
            // Refuses blank names, the current name, and any name already in LocatorFields
            // ignoring case, so "total" is refused while a field named "Total" exists. If
            // LocatorFields contains this field, a rename that only changes case is refused as
            // well.
            if (!string.IsNullOrWhiteSpace(value) && !LocatorField.Name.Equals(value) && !LocatorFields.Any(p => p.Name.ToLower().Equals(value.ToLower())))
            {
                LocatorField.Name = value;
                OnPropertyChanged("Name");
            }
        }

    }

    public int MaxAlternatives
    {
        get
        {
            return LocatorField.MaxAlternatives;
        }
        set
        {
            if (LocatorField.MaxAlternatives != value)
            {
                LocatorField.MaxAlternatives = value;
                OnPropertyChanged("MaxAlternatives");
            }
        }
    }

    public int AlternativeIndex
    {
        get
        {
            return LocatorField.AlternativeIndex;
        }
        set
        {
            if (LocatorField.AlternativeIndex != value)
            {
                LocatorField.AlternativeIndex = value;
                OnPropertyChanged("AlternativeIndex");
            }
        }
    }

    public string DefaultValue
    {
        get
        {
            return LocatorField.DefaultValue;
        }
        set
        {
            // When the stored value is null, the setter always assigns and notifies, even when the
            // new value is also null. Otherwise equal strings are skipped.
            if (LocatorField.DefaultValue == null || !LocatorField.DefaultValue.Equals(value))
            {
                LocatorField.DefaultValue = value;
                OnPropertyChanged("DefaultValue");
            }
        }
    }

    /// <summary>
    /// Value and description pairs for every AlternativeSortTypes member, for a selection list.
    /// </summary>
    public IEnumerable<KeyValuePair<string, string>> AlternativeSortTypesList
    {
        get { return EnumHelper.GetAllValuesAndDescriptions<AlternativeSortTypes>(); }
    }

    public string MergeChars
    {
        get
        {
            return LocatorField.MergeChars;
        }
        set
        {
            // Same null handling as DefaultValue: a null stored value is always replaced and
            // notified.
            if (LocatorField.MergeChars == null || !LocatorField.MergeChars.Equals(value))
            {
                LocatorField.MergeChars = value;
                OnPropertyChanged("MergeChars");
            }
        }
    }

}
