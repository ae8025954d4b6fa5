/*
 * Exposes one trainable locator field to the tree view and its editor, passing each property
 * through to the wrapped ITrainableLocatorField. A setter writes to the field and raises a change
 * notification only when the value differs, so bindings refresh once per real edit. Besides name,
 * alternatives, default value, merge characters and locator, it carries the margins, the
 * fixed-zone flag and the auto-train flag. The sibling list is read only by the Name setter to
 * keep names unique, and the two choice lists are rebuilt on each read.
 */
using System.Collections.Generic;
using System.Linq;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels
{
    public class LocatorTrainableFieldViewModel : TreeViewItemViewModel
    {
        /// <summary>
        /// The field and the list are kept by reference, so every setter below changes the caller's
        /// own field object directly.
        /// </summary>
        public LocatorTrainableFieldViewModel(ITrainableLocatorField field, List<ITrainableLocatorField> fields, TreeViewItemViewModel parent) : base(parent)
        {
            LocatorField = field;
            LocatorFields = fields;
        }

        public ITrainableLocatorField LocatorField { get; set; }
        public List<ITrainableLocatorField> LocatorFields { get; set; }
        public override string Name
        {
            get { return LocatorField.Name; }
            set
            {
                // The guards run in order: a whitespace-only value, the unchanged name, then a
                // case-insensitive clash with any entry in LocatorFields. Example: with a sibling
                // named "Total", the value "TOTAL" is rejected. A rejected value raises no
                // notification, and the stored name stays as it was.
                if (!string.IsNullOrWhiteSpace(value) && !LocatorField.Name.Equals(value) && !LocatorFields.Any(p => p.Name.ToLower().Equals(value.ToLower())))
                {
                    LocatorField.Name = value;
                    OnPropertyChanged(() => Name);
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
                // Any int is stored as given. This setter does not check it against zero or
                // against AlternativeIndex.
                if (LocatorField.MaxAlternatives != value)
                {
                    LocatorField.MaxAlternatives = value;
                    OnPropertyChanged(() => MaxAlternatives);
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
                    OnPropertyChanged(() => AlternativeIndex);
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
                // A null current value always leads to an assignment and a notification, even when
                // the new value is also null. Otherwise the comparison is case-sensitive.
                if (LocatorField.DefaultValue == null || !LocatorField.DefaultValue.Equals(value))
                {
                    LocatorField.DefaultValue = value;
                    OnPropertyChanged(() => DefaultValue);
                }
            }
        }

        public int MarginX
        {
            get
            {
                return LocatorField.MarginX;
            }

            set
            {
                // Margins are stored as given. Negative values are not filtered here, and MarginX
                // and MarginY are set independently.
                if (LocatorField.MarginX != value)
                {
                    LocatorField.MarginX = value;
                    OnPropertyChanged(() => MarginX);
                }
            }
        }

        public int MarginY
        {
            get
            {
                return LocatorField.MarginY;
            }

            set
            {
                if (LocatorField.MarginY != value)
                {
                    LocatorField.MarginY = value;
                    OnPropertyChanged(() => MarginY);
                }
            }
        }

        public bool IsFixedZone
        {
            get
            {
                return LocatorField.IsFixedZone;
            }

            set
            {
                if (LocatorField.IsFixedZone != value)
                {
                    LocatorField.IsFixedZone = value;
                    OnPropertyChanged(() => IsFixedZone);
                }
            }
        }

        public bool IsAutoTrain
        {
            get
            {
                return LocatorField.IsAutoTrain;
            }

            set
            {
                if (LocatorField.IsAutoTrain != value)
                {
                    LocatorField.IsAutoTrain = value;
                    OnPropertyChanged(() => IsAutoTrain);
                }
            }
        }

        public BaseLocator SelectedLocator
        {
            get
            {
                // A locator that is not a BaseLocator reads as null through this cast.
                return LocatorField.Locator as BaseLocator;
            }

            set
            {
                if (LocatorField.Locator != value)
                {
                    LocatorField.Locator = value;
                    OnPropertyChanged(() => SelectedLocator);
                }
            }
        }

        public List<BaseLocator> LocatorsList
        {
            // Sorting runs on each read, so every call returns a fresh list ordered by Name from
            // LocatorsCollection.FormatLocators.
            get { return LocatorsCollection.FormatLocators.OrderBy(p => p.Name).ToList(); }
        }

        public IEnumerable<KeyValuePair<string, string>> AlternativeSortTypesList
        {
            get
            {
                // Supplies the value and description pairs that EnumHelper builds from
                // AlternativeSortTypes for the sort-type picker.
                return EnumHelper.GetAllValuesAndDescriptions<AlternativeSortTypes>();
            }
        }

        public string MergeChars
        {
            get
            {
                return LocatorField.MergeChars;
            }

            set
            {
                if (LocatorField.MergeChars == null || !LocatorField.MergeChars.Equals(value))
                {
                    LocatorField.MergeChars = value;
                    OnPropertyChanged(() => MergeChars);
                }
            }
        }
    }
}
