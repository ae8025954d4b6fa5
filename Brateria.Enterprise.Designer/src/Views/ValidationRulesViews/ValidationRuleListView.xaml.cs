/*
 * Code-behind for a user control with no handlers or state; InitializeComponent loads the markup,
 * which supplies all its content and bindings.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.UI.Gui;
using System.Windows;
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.ValidationRulesViews
{
    /// <summary>
    /// Interaction logic for ValidationRuleListView.xaml
    /// </summary>
    public partial class ValidationRuleListView : UserControl
    {
        public ValidationRuleListView()
        {
            InitializeComponent();
        }
    }
}
