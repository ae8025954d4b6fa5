/*
 * Code-behind for a user control that builds its content from the markup and passes mouse-wheel
 * preview events to a shared handler, keeping no state of its own.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.UI.Gui;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Brateria.Enterprise.Designer.Views.ValidationRulesViews
{
    /// <summary>
    /// Interaction logic for ValidationRuleFunctionView.xaml
    /// </summary>
    public partial class ValidationRuleFunctionView : UserControl
    {
        public ValidationRuleFunctionView()
        {
            InitializeComponent();
        }

        #region EventHandlers

        /// <summary>
        /// Wired from the markup; hands sender and args on unchanged to CommonEventHandler.
        /// </summary>
        private void HandlePreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            CommonEventHandler.HandlePreviewMouseWheel(sender, e);
        }
        #endregion
    }
}
