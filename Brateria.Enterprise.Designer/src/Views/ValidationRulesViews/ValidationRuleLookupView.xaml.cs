/*
 * Code-behind for a user control that builds its content from the markup and passes mouse-wheel
 * preview events to a shared handler, holding no state.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.UI.Gui;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Brateria.Enterprise.Designer.Views.ValidationRulesViews
{
    /// <summary>
    /// Interaction logic for ValidationRuleLookupView.xaml
    /// </summary>
    public partial class ValidationRuleLookupView : UserControl
    {
        public ValidationRuleLookupView()
        {
            InitializeComponent();
        }

        #region EventHandlers

        /// <summary>
        /// Wired from the markup; forwards sender and args unchanged to CommonEventHandler.
        /// </summary>
        private void HandlePreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            CommonEventHandler.HandlePreviewMouseWheel(sender, e);
        }
        #endregion
    }
}
