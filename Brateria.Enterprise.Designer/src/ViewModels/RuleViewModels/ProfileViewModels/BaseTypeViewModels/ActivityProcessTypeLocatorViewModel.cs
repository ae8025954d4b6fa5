/*
 * Lets the user choose a locator for an ActivityProcessTypeLocator node, first by locator type and
 * then by a locator of that type from the shared LocatorsCollection. The type comes from the
 * selected locator when there is one; otherwise it falls back to a stored field. Changing either
 * the type or the locator refreshes the bound list and selection. A new locator also makes the
 * parent recompute its Name and ErrDesc.
 */
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.UI.Gui;
using System.Collections.Generic;
using System.Linq;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.BaseTypeViewModels
{
    public class ActivityProcessTypeLocatorViewModel : TreeViewItemViewModel
    {
        #region Constructor

        public ActivityProcessTypeLocatorViewModel(TreeViewItemViewModel parent, ActivityProcessTypeLocator sepType) : base(parent, false, "")
        {
            Settings = sepType;
        }

        #endregion Constructor

        #region Properties

        public ActivityProcessTypeLocator Settings { get; set; }

        public BaseLocator SelectedLocator
        {
            // The as cast yields null when the stored locator is not a BaseLocator, and the UI
            // then shows no selection.
            get
            { return Settings.Locator as BaseLocator; }
            set
            {
                // Assigning the same object again is ignored, so the parent is not told to refresh
                // needlessly.
                if (Settings.Locator == value)
                { return; }

                Settings.Locator = value;
                OnPropertyChanged(nameof(SelectedLocator));
                Parent.OnPropertyChanged("Name");
                Parent.OnPropertyChanged("ErrDesc");
            }
        }

        public List<BaseLocator> LocatorsList
        {
            // Rebuilt on each read from all known locators, keeping only the current type and
            // ordering by Name.
            get
            { return LocatorsCollection.AllItems.Where(p => p.LocatorType == SelectedLocatorType).OrderBy(p => p.Name).ToList(); }
        }

        public LocatorTypes SelectedLocatorType
        {
            // The selected locator's type wins over the stored field. If FormatLocator is stored
            // but a TrainableLocator is selected, the result is TrainableLocator.
            get
            { return (SelectedLocator != null) ? SelectedLocator.LocatorType : _selectedLocatorType; }
            set
            {
                // Compares against both the stored type and the getter's result.
                if ((_selectedLocatorType == value) && (SelectedLocatorType == value))
                { return; }

                // A selection of a different type is cleared so the getter falls back to the new
                // stored type. For example, switching to FormatLocator while a TrainableLocator is
                // selected clears the selection and reports FormatLocator.
                _selectedLocatorType = value;
                if ((SelectedLocator != null) && (SelectedLocator.LocatorType != value))
                { SelectedLocator = null; }

                // All three are raised together so the filtered list, the selection and the type
                // picker refresh in one step.
                OnPropertyChanged(nameof(LocatorsList));
                OnPropertyChanged(nameof(SelectedLocator));
                OnPropertyChanged(nameof(SelectedLocatorType));
            }
        }

        /// <summary>
        /// Static, so every instance offers the same two locator types. Each pair uses the enum
        /// name as both key and display text.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<KeyValuePair<string, string>> LocatorTypesList
        {
            get
            {
                var result = new List<KeyValuePair<string, string>>();
                result.Add(new KeyValuePair<string, string>(LocatorTypes.TrainableLocator.ToString(), LocatorTypes.TrainableLocator.ToString()));
                result.Add(new KeyValuePair<string, string>(LocatorTypes.FormatLocator.ToString(), LocatorTypes.FormatLocator.ToString()));
                return result;
            }
        }

        #endregion Properties

        #region Private Variables

        /// <summary>
        /// Holds the enum's default value until a type is chosen; it is read only while no locator
        /// is selected.
        /// </summary>
        private LocatorTypes _selectedLocatorType;

        #endregion Private Variables
    }
}
