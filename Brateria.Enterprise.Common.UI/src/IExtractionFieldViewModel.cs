/*
 * Declares view model contracts for a named set of extraction settings and for each extraction
 * field within it.
 */
using Brateria.Enterprise.Common.Interfaces;
using System.Collections.Generic;
using System.Windows;

namespace Brateria.Enterprise.Common.UI.Gui
{
    //extraction settings
    public interface IExtractionSettingsViewModel
    {
        /// <summary>
        /// A Telerik observable collection, so bound views see fields being added or removed.
        /// </summary>
        Telerik.Windows.Data.RadObservableCollection<IExtractionFieldViewModel> Fields { get; }

        string Name { get; set; }
    }

    //extraction field
    public interface IExtractionFieldViewModel
    {
        int AlternativeIndex { get; set; }

        bool CanInherit { get; set; }

        string DefaultValue { get; set; }

        string Description { get; set; }

        bool DistinctValues { get; set; }

        IExtractionField ExtractionField { get; set; }

        /// <summary>
        /// ExtractionField is settable, while ExtractionFields is a get-only list of the same
        /// element type.
        /// </summary>
        List<IExtractionField> ExtractionFields { get; }

        FieldTypes FieldType { get; set; }

        /// <summary>
        /// The three TypesList properties each expose string key/value pairs beside FieldType,
        /// SearchType and TargetType.
        /// </summary>
        IEnumerable<KeyValuePair<string, string>> FieldTypesList { get;  }

        string FixedValue { get; set; }

        /// <summary>
        /// Uses the WPF System.Windows.Visibility type, so this and LocatorVisibility bind straight
        /// to a view's Visibility.
        /// </summary>
        Visibility FixedValueVisibility { get; }

        bool IsInherited { get; set; }

        bool IsOverridden { get; set; }

        bool IsReadOnly { get; }

        bool IsRequired { get; set; }

        Visibility LocatorVisibility { get; }

        int MaxAlternatives { get; set; }

        bool MergeAlternatives { get; set; }

        string Name { get; set; }

        SearchTypes SearchType { get; set; }

        IEnumerable<KeyValuePair<string, string>> SearchTypesList { get; }

        string SelectedValue { get; }

        TargetTypes TargetType { get; set; }

        IEnumerable<KeyValuePair<string, string>> TargetTypesList { get; }
    }
}
