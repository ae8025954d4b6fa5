/*
 * Base view model for the tree node that edits where a list validation rule gets its values. It
 * keeps the list-type settings object it is given, and each subclass casts that object to its own
 * concrete settings type.
 */
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using ValidationRuleListType = Brateria.Enterprise.Activities.Validation.Settings.ValidationRules.ValidationRuleListType;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.ValidationRulesViewModels
{
    public class ValidationRuleListTypeBaseViewModel : TreeViewItemViewModel
    {
        public ValidationRuleListTypeBaseViewModel(TreeViewItemViewModel parent, ValidationRuleListType.ValidationRuleListTypeBase type) : base(parent, false)
        {
            BaseSettings = type;
        }

        public ValidationRuleListType.ValidationRuleListTypeBase BaseSettings { get; set; }
    }
}
