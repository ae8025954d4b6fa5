/*
 * Wraps one extraction alternative for the results list, together with a three-state flag
 * recording whether it matched an expected value from a results file.
 */
using Telerik.Windows.Controls;
using Telerik.Windows.Data;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Telerik.Windows.Controls.Diagrams;
using Telerik.Windows.Controls.GridView;
using System.Xaml;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ProfileSelectViewModels;
using Brateria.Enterprise.Core;
using Brateria.Enterprise.Core.Settings;
using Telerik.Windows.Controls.Docking;
using System.Windows;
using Brateria.Enterprise.Designer.Properties;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.RecognitionSettingsViewModels;
using Brateria.Enterprise.Activities.Extraction;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Common.Structures;
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using Settings = Brateria.Enterprise.Designer.Properties.Settings;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels
{
    public class LocatorFormatResultViewModel
    {
        #region Constructor
        /// <summary>
        /// Stores the alternative as given. IsResultValid starts at 0, meaning not yet checked.
        /// </summary>
        public LocatorFormatResultViewModel(IAlternative alt)
        {
            this.Alternative = alt;
        }
        #endregion

        #region Properties
        public IAlternative Alternative { get; set; }
        /// <summary>
        /// Set by BaseFormatLocatorViewModel.ProcessResultsFile. It is a plain auto-property, so
        /// bindings are not told when it changes.
        /// </summary>
        public int IsResultValid { get; set; } // -1 = Invalid, 0 = Not checked, 1 = Valid
        #endregion

    }

}
