/*
 * Wraps one extraction field for a tree-view designer and exposes its settings for data binding.
 * Most setters write through to the wrapped field only when the value changes, then raise a change
 * notification. The search type drives the rest: which locators are offered, which locator fields
 * are listed, and whether a locator picker or a fixed value is shown. Changing the search type can
 * clear the selected locator, and clearing the locator also clears the selected locator field. The
 * inheritance flags live only in this view model. The sibling field list is kept by reference and
 * used only to reject duplicate names.
 */
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.UI.Gui;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ExtractionSettingsViewModels
{
    public sealed class ExtractionFieldViewModel : TreeViewItemViewModel, IExtractionFieldViewModel
    {
        /// <summary>
        /// Both the field and the list are stored as given, not copied. Fields the caller later
        /// adds to the list are therefore seen by the duplicate-name check in Name.
        /// </summary>
        public ExtractionFieldViewModel(IExtractionField field, List<IExtractionField> fields, TreeViewItemViewModel parent) : base(parent, false)
        {
            ExtractionField = field;
            ExtractionFields = fields;
        }

        public IExtractionField ExtractionField { get; set; }

        /// <summary>
        /// Read only by the Name setter, which needs the field's siblings to reject a name already
        /// in use.
        /// </summary>
        public List<IExtractionField> ExtractionFields { get; }

        public override string Name
        {
            get
            {
                return ExtractionField.Name;
            }
            set
            {
                // A rejected name is dropped silently and raises no notification. A name is
                // rejected if it is blank or whitespace, if it equals the current name (ordinal,
                // case-sensitive), or if any listed field already has it ignoring case. Example:
                // renaming "Total" to "total" passes the second check, but it fails the third if
                // any listed field is named "Total".
                if (!string.IsNullOrWhiteSpace(value) &&
                    !ExtractionField.Name.Equals(value) &&
                    !ExtractionFields.Any(p => p.Name.Equals(value, StringComparison.OrdinalIgnoreCase)))
                {
                    ExtractionField.Name = value;
                    OnPropertyChanged("Name");
                }
            }
        }

        public string Description
        {
            get
            {
                return ExtractionField.Description;
            }
            set
            {
                // The string != operator compares by value and accepts null on either side, so
                // null to null raises nothing.
                if (ExtractionField.Description != value)
                {
                    ExtractionField.Description = value;
                    OnPropertyChanged("Description");
                }
            }
        }

        public bool IsRequired
        {
            get
            {
                return ExtractionField.IsRequired;
            }
            set
            {
                if (ExtractionField.IsRequired != value)
                {
                    ExtractionField.IsRequired = value;
                    OnPropertyChanged("IsRequired");
                }
            }
        }

        public bool DistinctValues
        {
            get
            {
                return ExtractionField.DistinctValues;
            }
            set
            {
                if (ExtractionField.DistinctValues != value)
                {
                    ExtractionField.DistinctValues = value;
                    OnPropertyChanged("DistinctValues");
                }
            }
        }

        public int MaxAlternatives
        {
            get
            {
                return ExtractionField.MaxAlternatives;
            }
            set
            {
                // No range check is made here; any int is written to the field as is.
                if (ExtractionField.MaxAlternatives != value)
                {
                    ExtractionField.MaxAlternatives = value;
                    OnPropertyChanged("MaxAlternatives");
                }
            }
        }

        public int AlternativeIndex
        {
            get
            {
                return ExtractionField.AlternativeIndex;
            }
            set
            {
                // No range check is made here either; the index is not compared with
                // MaxAlternatives.
                if (ExtractionField.AlternativeIndex != value)
                {
                    ExtractionField.AlternativeIndex = value;
                    OnPropertyChanged("AlternativeIndex");
                }
            }
        }

        public bool MergeAlternatives
        {
            get
            {
                return ExtractionField.MergeAlternatives;
            }
            set
            {
                if (ExtractionField.MergeAlternatives != value)
                {
                    ExtractionField.MergeAlternatives = value;
                    OnPropertyChanged("MergeAlternatives");
                }
            }
        }

        /// <summary>
        /// Held in this view model, not on the wrapped extraction field.
        /// </summary>
        private bool _isInherited;
        public bool IsInherited
        {
            get
            {
                return _isInherited;
            }
            set
            {
                if (_isInherited != value)
                {
                    _isInherited = value;
                    OnPropertyChanged("IsInherited");
                    // IsReadOnly is computed from IsInherited, so bindings to it must be told to
                    // re-read as well.
                    OnPropertyChanged("IsReadOnly");
                }
            }
        }

        private bool _isOverridden;
        public bool IsOverridden
        {
            get
            {
                return _isOverridden;
            }
            set
            {
                if (_isOverridden != value)
                {
                    _isOverridden = value;
                    OnPropertyChanged("IsOverridden");
                }
            }
        }

        private bool _canInherit;
        public bool CanInherit
        {
            get { return _canInherit; }
            set
            {
                if (_canInherit != value)
                {
                    _canInherit = value;
                    OnPropertyChanged("CanInherit");
                    // Raised so bindings on IsReadOnly re-read when this flag changes too.
                    OnPropertyChanged("IsReadOnly");
                }
            }
        }

        /// <summary>
        /// True exactly when IsInherited is false.
        /// </summary>
        public bool IsReadOnly
        {
            get { return !IsInherited; }
        }

        public string DefaultValue
        {
            get
            {
                return ExtractionField.DefaultValue;
            }
            set
            {
                // When the current value is null, the branch is always taken. Example: assigning
                // null over null still writes and raises DefaultValue. Otherwise string.Equals
                // compares ordinally and case-sensitively.
                if (ExtractionField.DefaultValue == null || !ExtractionField.DefaultValue.Equals(value))
                {
                    ExtractionField.DefaultValue = value;
                    OnPropertyChanged("DefaultValue");
                }
            }
        }

        public string FixedValue
        {
            get
            {
                return ExtractionField.FixedValue;
            }
            set
            {
                // Same rule as DefaultValue: a null current value always writes and notifies.
                if (ExtractionField.FixedValue == null || !ExtractionField.FixedValue.Equals(value))
                {
                    ExtractionField.FixedValue = value;
                    OnPropertyChanged("FixedValue");
                }
            }
        }

        public BaseLocator SelectedLocator
        {
            get
            {
                // The as cast yields null when the stored locator is not a BaseLocator, so
                // bindings then see no selection.
                return ExtractionField.Locator as BaseLocator;
            }
            set
            {
                // Assigning the same locator again does nothing: the locator field is not reset
                // and nothing is raised.
                if (ExtractionField.Locator == value)
                    return;

                ExtractionField.Locator = value;
                // Goes through the property setter, so SelectedLocatorField raises its own
                // notification. The old selection came from the old locator's field list, which
                // LocatorFieldsList rebuilds from the new locator.
                SelectedLocatorField = null;

                OnPropertyChanged("SelectedLocator");
                // TargetTypesList depends on the locator's type, and LocatorFieldsList on the
                // locator itself, so both are re-read along with TargetType.
                OnPropertyChanged("TargetType");
                OnPropertyChanged("TargetTypesList");
                OnPropertyChanged("LocatorFieldsList");
            }
        }

        public ILocatorField SelectedLocatorField
        {
            get
            {
                return ExtractionField.LocatorField;
            }
            set
            {
                if (ExtractionField.LocatorField != value)
                {
                    ExtractionField.LocatorField = value;
                    OnPropertyChanged("SelectedLocatorField");
                }
            }
        }

        /// <summary>
        /// Builds a new list on each read. Most search types filter LocatorsCollection.AllItems by
        /// the matching LocatorType and sort by Name. Three types use a dedicated collection
        /// instead. The invoice type maps to AmountLocator. Fixed-value and Disabled return null
        /// because no locator applies. Any other value throws, so a new SearchTypes member needs a
        /// case here and in LocatorFieldsList.
        /// </summary>
        public List<BaseLocator> LocatorsList
        {
            get
            {
                switch (SearchType)
                {
                    case SearchTypes.Barcode:
                        return LocatorsCollection.AllItems.Where(p => p.LocatorType == LocatorTypes.BarcodeLocator).OrderBy(p => p.Name).ToList();

                    case SearchTypes.SearchDatabase:
                        return LocatorsCollection.AllItems.Where(p => p.LocatorType == LocatorTypes.DatabaseLocator).OrderBy(p => p.Name).ToList();

                    case SearchTypes.Format:
                        return LocatorsCollection.AllItems.Where(p => p.LocatorType == LocatorTypes.FormatLocator).OrderBy(p => p.Name).ToList();

                    case SearchTypes.SearchZone:
                        return LocatorsCollection.AllItems.Where(p => p.LocatorType == LocatorTypes.ZoneLocator).OrderBy(p => p.Name).ToList();

                    case SearchTypes.SearchFunctionFile:
                        return LocatorsCollection.AllItems.Where(p => p.LocatorType == LocatorTypes.FunctionFileLocator).OrderBy(p => p.Name).ToList();

                    case SearchTypes.SearchTable:
                        return LocatorsCollection.AllItems.Where(p => p.LocatorType == LocatorTypes.TableLocator).OrderBy(p => p.Name).ToList();

                    case SearchTypes.SearchClassifier:
                        return LocatorsCollection.AllItems.Where(p => p.LocatorType == LocatorTypes.Classifier).OrderBy(p => p.Name).ToList();

                    case SearchTypes.SearchInvoice:
                        return LocatorsCollection.AllItems.Where(p => p.LocatorType == LocatorTypes.AmountLocator).OrderBy(p => p.Name).ToList();

                    case SearchTypes.SearchTrainable:
                        return LocatorsCollection.AllItems.Where(p => p.LocatorType == LocatorTypes.TrainableLocator).OrderBy(p => p.Name).ToList();

                    case SearchTypes.SearchSelectionListClassification:
                        return LocatorsCollection.SelectionListModelLocators.OrderBy(p => p.Name).ToList();

                    case SearchTypes.SearchSelectionList:
                        return LocatorsCollection.SelectionListLocators.OrderBy(p => p.Name).ToList();

                    case SearchTypes.SearchNlp:
                        return LocatorsCollection.AllItems.Where(p => p.LocatorType == LocatorTypes.Nlp).OrderBy(p => p.Name).ToList();

                    case SearchTypes.SearchOnnxClassifier:
                        return LocatorsCollection.OnnxClassifierLocators.OrderBy(p => p.Name).ToList();

                    case SearchTypes.SearchMailHeader:
                        return LocatorsCollection.AllItems.Where(p => p.LocatorType == LocatorTypes.MailHeader).OrderBy(p => p.Name).ToList();

                    case SearchTypes.SearchFixedValue:
                    case SearchTypes.Disabled:
                        return null;

                    default:
                        throw new Exception(@"Unhandled search type: " + SearchType);
                }
            }
        }

        /// <summary>
        /// With no locator selected, every locator-based branch returns null. Otherwise it casts
        /// the selected locator to the concrete type for the current search type and copies its
        /// fields into a new List of ILocatorField. The caller owns the copy.
        /// </summary>
        public List<ILocatorField> LocatorFieldsList
        {
            get
            {
                switch (SearchType)
                {
                    case SearchTypes.SearchTable:
                        return SelectedLocator != null ? (SelectedLocator as TableLocator).TableLocatorFields.Select(p => (ILocatorField)p).ToList() : null;

                    case SearchTypes.SearchZone:
                        return SelectedLocator != null ? (SelectedLocator as ZoneLocator).Fields.Select(p => (ILocatorField)p).ToList() : null;

                    case SearchTypes.SearchDatabase:
                        return SelectedLocator != null ? (SelectedLocator as DatabaseLocator).Fields.Select(p => (ILocatorField)p).ToList() : null;

                    case SearchTypes.SearchTrainable:
                        return SelectedLocator != null ? (SelectedLocator as TrainableLocator).Fields.Select(p => (ILocatorField)p).ToList() : null;

                    case SearchTypes.SearchInvoice:
                        return SelectedLocator != null ? (SelectedLocator as InvoiceLocator).Fields.Select(p => (ILocatorField)p).ToList() : null;

                    case SearchTypes.SearchFunctionFile:
                        return SelectedLocator != null ? (SelectedLocator as FunctionFileLocator).Fields.Select(p => (ILocatorField)p).ToList() : null;

                    case SearchTypes.SearchClassifier:
                        return SelectedLocator != null ? (SelectedLocator as ClassLocator).Fields.Select(p => (ILocatorField)p).ToList() : null;

                    case SearchTypes.SearchSelectionListClassification:
                    case SearchTypes.SearchOnnxClassifier:
                        // Both classification search types accept any locator that implements
                        // IClassificationLocator. A null or non-matching locator fails the pattern
                        // and gives null.
                        return SelectedLocator is not IClassificationLocator classLocator ? null : classLocator.Fields.ToList();

                    case SearchTypes.SearchSelectionList:
                        return SelectedLocator != null ? (SelectedLocator as SelectionListLocator).Fields.ToList() : null;

                    case SearchTypes.SearchNlp:
                        return SelectedLocator != null ? (SelectedLocator as NlpLocator).Fields.Select(p => (ILocatorField)p).ToList() : null;

                    case SearchTypes.SearchMailHeader:
                        return SelectedLocator != null ? (SelectedLocator as MailHeaderLocator).Fields.Select(p => (ILocatorField)p).ToList() : null;

                    // These search types carry no per-field choice, so the field picker gets null.
                    case SearchTypes.Format:
                    case SearchTypes.Barcode:
                    case SearchTypes.Disabled:
                    case SearchTypes.SearchFixedValue:
                        return null;

                    default:
                        throw new Exception(@"Unhandled search type: " + SearchType);
                }
            }
        }

        public TargetTypes TargetType
        {
            get
            {
                return ExtractionField.TargetType;
            }
            set
            {
                if (ExtractionField.TargetType != value)
                {
                    ExtractionField.TargetType = value;
                    OnPropertyChanged("TargetType");
                }
            }
        }

        public IEnumerable<KeyValuePair<string, string>> TargetTypesList
        {
            get
            {
                // Key and value are both the enum member's name. A HashSet is used so that adding
                // Document again below leaves a single entry: KeyValuePair compares its two
                // strings by value.
                var list = new HashSet<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>(TargetTypes.Document.ToString(), TargetTypes.Document.ToString())
                };

                // results is the same set as list, not a copy.
                var results = list;
                // Only a format locator unlocks the extra targets. Example: with a format locator
                // the set holds 7 entries (Document plus six more). With no locator or any other
                // type it holds only Document.
                if (SelectedLocator != null && SelectedLocator.LocatorType == LocatorTypes.FormatLocator)
                {
                    results.Add(new KeyValuePair<string, string>(TargetTypes.Body.ToString(), TargetTypes.Body.ToString()));
                    results.Add(new KeyValuePair<string, string>(TargetTypes.Subject.ToString(), TargetTypes.Subject.ToString()));
                    results.Add(new KeyValuePair<string, string>(TargetTypes.SubjectBody.ToString(), TargetTypes.SubjectBody.ToString()));
                    results.Add(new KeyValuePair<string, string>(TargetTypes.BodyHtml.ToString(), TargetTypes.BodyHtml.ToString()));
                    results.Add(new KeyValuePair<string, string>(TargetTypes.AttachmentsFilename.ToString(), TargetTypes.AttachmentsFilename.ToString()));
                    results.Add(new KeyValuePair<string, string>(TargetTypes.SubjectBodyAttachmentsFilename.ToString(), TargetTypes.SubjectBodyAttachmentsFilename.ToString()));
                    results.Add(new KeyValuePair<string, string>(TargetTypes.Document.ToString(), TargetTypes.Document.ToString()));
                }

                return results;
            }
        }

        public FieldTypes FieldType
        {
            get
            {
                return ExtractionField.FieldType;
            }
            set
            {
                if (ExtractionField.FieldType != value)
                {
                    ExtractionField.FieldType = value;
                    OnPropertyChanged("FieldType");
                }
            }
        }

        public IEnumerable<KeyValuePair<string, string>> FieldTypesList
        {
            get
            {
                // Fetched anew on each read, for the field-type picker.
                return EnumHelper.GetAllValuesAndDescriptions<FieldTypes>();
            }
        }

        public SearchTypes SearchType
        {
            get
            {
                return ExtractionField.SearchType;
            }
            set
            {
                // An unchanged value returns before SetSearchType runs, so nothing is cleared or
                // raised.
                if (ExtractionField.SearchType == value)
                    return;

                ExtractionField.SetSearchType(value);

                // && binds tighter than ||. The locator is cleared when it is set and its type
                // number differs from the new search type's number, or when the search type read
                // back after SetSearchType is negative. This relies on LocatorTypes and
                // SearchTypes sharing numbers for matching members. A negative type with no
                // locator assigns null over null, which the SelectedLocator setter ignores.
                if (SelectedLocator != null && (int)SelectedLocator.LocatorType != (int)value ||
                    (int)SearchType < 0)
                {
                    // The setter also clears SelectedLocatorField and raises TargetType,
                    // TargetTypesList and LocatorFieldsList.
                    SelectedLocator = null;
                }

                // Every property derived from SearchType is re-read by bindings after this block.
                OnPropertyChanged("SearchType");
                OnPropertyChanged("LocatorsList");
                OnPropertyChanged("SelectedLocator");
                OnPropertyChanged("LocatorVisibility");
                OnPropertyChanged("FixedValueVisibility");
                OnPropertyChanged("SelectedValue");
            }
        }

        /// <summary>
        /// Text shown for the field's current source. Fixed-value and Disabled show FixedValue,
        /// which may be null. Every other type shows the selected locator's name, or an empty
        /// string when none is chosen.
        /// </summary>
        public string SelectedValue
        {
            get
            {
                return SearchType switch
                {
                    SearchTypes.SearchFixedValue or SearchTypes.Disabled => FixedValue,
                    _ => SelectedLocator != null ? SelectedLocator.Name : "",
                };
            }
        }

        public IEnumerable<KeyValuePair<string, string>> SearchTypesList
        {
            get
            {
                // Materialised with ToList, so each read gives a fresh list for the search-type
                // picker.
                return EnumHelper.GetAllValuesAndDescriptions<SearchTypes>().ToList();
            }
        }

        public Visibility LocatorVisibility
        {
            get
            {
                // Comparing the enum with literal 0 gives the same test as the int cast in
                // FixedValueVisibility. Exactly one of the two visibilities is Visible: a
                // non-negative search type shows the locator picker, a negative one shows the
                // fixed-value input.
                return SearchType >= 0 ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public Visibility FixedValueVisibility
        {
            get
            {
                // Negative search types are the ones where the value comes from FixedValue rather
                // than from a locator.
                return (int)SearchType < 0 ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }
}
