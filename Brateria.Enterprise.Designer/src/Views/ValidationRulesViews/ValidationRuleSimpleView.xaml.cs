using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.UI.Gui;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Brateria.Enterprise.Designer.Views.ValidationRulesViews
{
    /// <summary>
    /// Interaction logic for ValidationRuleSimpleView.xaml
    /// </summary>
    public partial class ValidationRuleSimpleView : UserControl
    {
        public ValidationRuleSimpleView()
        {
            // Creates the controls and attaches the wheel handler named in the markup.
            InitializeComponent();
        }

        #region EventHandlers

        /// <summary>
        /// Detect the scroll event; necessary for the combo box in the profiles.
        /// https://www.telerik.com/forums/radcombobox-scroll-event
        /// </summary>
        private void HandlePreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // One shared handler for all rule views keeps their wheel scrolling identical.
            CommonEventHandler.HandlePreviewMouseWheel(sender, e);
        }
        #endregion
    }
}
