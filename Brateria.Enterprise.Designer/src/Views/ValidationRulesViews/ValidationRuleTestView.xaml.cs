/*
 * Code-behind for a user control whose only logic sends right-button presses on a text box, caught
 * in the preview phase, to a shared handler.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.UI.Gui;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Brateria.Enterprise.Designer.Views.ValidationRulesViews
{
    /// <summary>
    /// Interaction logic for ValidationRuleTestView.xaml
    /// </summary>
    public partial class ValidationRuleTestView : UserControl
    {
        public ValidationRuleTestView()
        {
            InitializeComponent();
        }

        private void TextBox_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Passes the DataContext instead of the event args, so the handler gets the view
            // model, not the mouse details.
            CommonEventHandler.TextBox_PreviewMouseRightButtonDown(sender, DataContext);
        }
    }
}
