/*
 * Lets a tree view show and edit one table locator field. Every property reads from the wrapped
 * ITableLocatorField and writes back to it, and raises a change notification only when the stored
 * value changes. The shared list of sibling fields is used only by the Name setter, to keep names
 * unique. LocatorsList and AlternativeSortTypesList supply the choices for the pickers and hold no
 * state of their own.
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
    public class LocatorTableFieldViewModel : TreeViewItemViewModel
    {
        /// <summary>
        /// Both arguments are kept as references. Edits made here land on the caller's field
        /// object, and the list is the caller's own instance.
        /// </summary>
        public LocatorTableFieldViewModel(ITableLocatorField field, List<ITableLocatorField> fields, TreeViewItemViewModel parent)
            : base(parent)
        {
            TableLocatorField = field;
            TableLocatorFields = fields;
        }

        public ITableLocatorField TableLocatorField { get; set; }

        public List<ITableLocatorField> TableLocatorFields { get; set; }

        public override string Name
        {
            get
            {
                return TableLocatorField.Name;
            }

            set
            {
                // A blank or whitespace name is dropped with no notification, as is the unchanged
                // name or any name that matches a sibling when case is ignored. Example: with
                // siblings "Amount" and "Date", typing "amount" is dropped but "Total" is stored.
                // If the list also holds this field, a change of letter case alone is dropped too,
                // because the field matches itself.
                if (!string.IsNullOrWhiteSpace(value) && !TableLocatorField.Name.Equals(value) && !TableLocatorFields.Any(p => p.Name.ToLower().Equals(value.ToLower())))
                {
                    TableLocatorField.Name = value;
                    OnPropertyChanged(() => Name);
                }
            }
        }

        public int MaxAlternatives
        {
            get
            {
                return TableLocatorField.MaxAlternatives;
            }

            set
            {
                if (TableLocatorField.MaxAlternatives != value)
                {
                    TableLocatorField.MaxAlternatives = value;
                    OnPropertyChanged(() => MaxAlternatives);
                }
            }
        }

        public int AlternativeIndex
        {
            get
            {
                return TableLocatorField.AlternativeIndex;
            }

            set
            {
                if (TableLocatorField.AlternativeIndex != value)
                {
                    TableLocatorField.AlternativeIndex = value;
                    OnPropertyChanged(() => AlternativeIndex);
                }
            }
        }

        public string DefaultValue
        {
            get
            {
                return TableLocatorField.DefaultValue;
            }

            set
            {
                // When the current value is null this branch is always taken, so setting null over
                // null still raises a notification. Otherwise the case-sensitive string Equals
                // decides.
                if (TableLocatorField.DefaultValue == null || !TableLocatorField.DefaultValue.Equals(value))
                {
                    TableLocatorField.DefaultValue = value;
                    OnPropertyChanged(() => DefaultValue);
                }
            }
        }

        public BaseLocator SelectedLocator
        {
            get
            {
                // The as cast yields null when the stored locator is not a BaseLocator, so the
                // picker then shows no selection.
                return TableLocatorField.Locator as BaseLocator;
            }

            set
            {
                if (TableLocatorField.Locator != value)
                {
                    TableLocatorField.Locator = value;
                    OnPropertyChanged(() => SelectedLocator);
                }
            }
        }

        public List<BaseLocator> LocatorsList
        {
            // A new name-sorted list is built from LocatorsCollection.FormatLocators on every
            // read, so locators added later appear the next time the view reads it.
            get { return LocatorsCollection.FormatLocators.OrderBy(p => p.Name).ToList(); }
        }

        public IEnumerable<KeyValuePair<string, string>> AlternativeSortTypesList
        {
            get
            {
                return EnumHelper.GetAllValuesAndDescriptions<AlternativeSortTypes>();
            }
        }

        public string MergeChars
        {
            get
            {
                return TableLocatorField.MergeChars;
            }

            set
            {
                if (TableLocatorField.MergeChars == null || !TableLocatorField.MergeChars.Equals(value))
                {
                    TableLocatorField.MergeChars = value;
                    OnPropertyChanged(() => MergeChars);
                }
            }
        }
    }
}
