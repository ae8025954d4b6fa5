/*
 * Wraps an ActivityProcessTypePattern as a tree node whose child collection holds one pattern-tree
 * root. That root is built lazily from the settings' pattern, together with the
 * AllowAllPatternTypes flag given to the constructor.
 */
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Patterns;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.RuleSettingsViewModels.PatternTreeViewModels;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.BaseTypeViewModels
{
    public class ActivityProcessTypePatternViewModel : TreeViewItemViewModel
    {
        #region Construction

        public ActivityProcessTypePatternViewModel(TreeViewItemViewModel parent, ActivityProcessTypePattern type, bool allowAllPatternTypes) : base(parent, false, "")
        {
            Settings = type;
            AllowAllPatternTypes = allowAllPatternTypes;
        }

        #endregion Construction

        #region Properties

        /// <summary>
        /// Read only when the collection is first built, so a change after that first access has no
        /// effect on the existing root.
        /// </summary>
        protected bool AllowAllPatternTypes { get; set; }

        public ActivityProcessTypePattern Settings { get; set; }

        public RadObservableCollection<PatternTreeViewModel<ExtractionPatternTypes, ExtractionPattern>> PatternTreeViewItems
        {
            get
            {
                // Built on first access and then reused. The as cast passes null to the root when
                // Settings.Pattern is not a BasePattern, and later replacements of
                // Settings.Pattern are not reflected.
                if (_patternTreeViewItems == null)
                {
                    _patternTreeViewItems = new RadObservableCollection<PatternTreeViewModel<ExtractionPatternTypes, ExtractionPattern>>();
                    _patternTreeViewItems.Add(new PatternTreeViewModel<ExtractionPatternTypes, ExtractionPattern>(this, Settings.Pattern as BasePattern, AllowAllPatternTypes));
                }
                return _patternTreeViewItems;
            }
        }

        #endregion Properties

        #region Private Variables

        private RadObservableCollection<PatternTreeViewModel<ExtractionPatternTypes, ExtractionPattern>> _patternTreeViewItems;

        #endregion Private Variables
    }
}
