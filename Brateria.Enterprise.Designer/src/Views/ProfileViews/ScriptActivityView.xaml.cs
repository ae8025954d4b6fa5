/*
 * Code-behind for the script activity editor. It hands the grid's context-menu setup to a shared
 * handler and copies the password box's text into the view model's Value. The copy is needed
 * because WPF's PasswordBox.Password cannot be data-bound.
 */
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ScriptSettingsViewModels;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows;
using Telerik.Windows.Controls.GridView;

namespace Brateria.Enterprise.Designer.Views.ProfileViews
{
    public partial class ScriptActivityView : UserControl
    {
        #region Constructor
        public ScriptActivityView()
        {
            InitializeComponent();
        } 
        #endregion

        #region Grid

        private void GridContextMenu_Opening(object sender, RadRoutedEventArgs e)
        {
            CommonEventHandler.GridContextMenu_Opening(DataContext, radGridView, sender as Telerik.Windows.Controls.RadContextMenu, e);
        } 
        #endregion
        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Edits made before a data context is assigned are dropped. A data context of any type
            // other than ScriptActivityViewModel makes the cast throw.
            if (DataContext != null)
            {
                ((ScriptActivityViewModel)DataContext).Value = ((PasswordBox)sender).Password;
            }
        }
    }
}
