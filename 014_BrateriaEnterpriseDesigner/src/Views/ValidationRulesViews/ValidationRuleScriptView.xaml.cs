using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Serialization.ProfileValidatorDefinitions;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.FieldTreeHelper;
using Brateria.Enterprise.Designer.Logic;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.ValidationRuleViewModels;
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
            // The markup holds the whole view. No handlers are defined in code.
            InitializeComponent();
        }
    }
}
