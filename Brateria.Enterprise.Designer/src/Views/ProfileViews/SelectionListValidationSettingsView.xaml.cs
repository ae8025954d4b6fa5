/*
 * Code-behind for a user control whose content and bindings are defined in XAML; the constructor
 * only loads that markup.
 */
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.ProfileViews
{
    public partial class SelectionListValidationSettingsView : UserControl
    {
        #region Constructor
        /// <summary>
        /// Constructor of SelectionListValidationSettingsView.
        /// </summary>
        public SelectionListValidationSettingsView()
        {
            InitializeComponent();
        } 
        #endregion
    }
}
