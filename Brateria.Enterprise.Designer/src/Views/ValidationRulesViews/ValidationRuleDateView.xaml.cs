using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.UI.Gui;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Brateria.Enterprise.Designer.Views.ValidationRulesViews
{
    /// <summary>
    /// Interaction logic for ValidationRuleDateView.xaml
    /// </summary>
    public partial class ValidationRuleDateView : UserControl
    {
        public ValidationRuleDateView()
        {
            // Builds the XAML tree and hooks HandlePreviewMouseWheel, which no code here
            // references, so the markup is what wires it.
            InitializeComponent();
        }

        #region EventHandlers

        /// <summary>
        /// Detect the scroll event; necessary for the combo box in the profiles.
        /// https://www.telerik.com/forums/radcombobox-scroll-event
        /// </summary>
        private void HandlePreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Forwarding to the shared handler keeps wheel behaviour the same across the rule
            // views that use it.
            CommonEventHandler.HandlePreviewMouseWheel(sender, e);
        }
        #endregion
    }
}
