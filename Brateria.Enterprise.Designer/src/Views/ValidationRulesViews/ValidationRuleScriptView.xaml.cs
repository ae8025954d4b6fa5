/*
 * Code-behind for a user control with no handlers or state; all its content and bindings come from
 * the markup loaded by InitializeComponent.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.UI.Gui;
using System.Windows;
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.ValidationRulesViews
{
    /// <summary>
    /// Interaction logic for ValidationRuleScriptView.xaml
    /// </summary>
    public partial class ValidationRuleScriptView : UserControl
    {
        public ValidationRuleScriptView()
        {
            InitializeComponent();
        }
    }
}
