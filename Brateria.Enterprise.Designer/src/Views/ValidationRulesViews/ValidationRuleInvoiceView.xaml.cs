using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.UI.Gui;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Brateria.Enterprise.Designer.Views.ValidationRulesViews
{
    /// <summary>
    /// Interaction logic for ValidationRuleInvoiceView.xaml
    /// </summary>
    public partial class ValidationRuleInvoiceView : UserControl
    {
        public ValidationRuleInvoiceView()
        {
            // Creates the controls and attaches the markup's event hooks, including the wheel
            // handler below.
            InitializeComponent();
        }

        #region EventHandlers
        /// <summary>
        /// Detect the scroll event; necessary for the combo box in the profiles.
        /// https://www.telerik.com/forums/radcombobox-scroll-event
        /// </summary>
        private void HandlePreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Sharing one handler means a change to wheel handling applies to every rule view at
            // once.
            CommonEventHandler.HandlePreviewMouseWheel(sender, e);
        }
        #endregion
    }
}
