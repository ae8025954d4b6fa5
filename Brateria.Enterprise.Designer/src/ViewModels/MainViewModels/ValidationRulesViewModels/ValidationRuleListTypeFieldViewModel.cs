/*
 * Edits a list validation rule whose values come from another extraction field. It wraps the field
 * list-type settings and exposes the field's name. The constructor's cast needs a
 * ValidationRuleListTypeField, just as the other list-type view models need their own type.
 */
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using ValidationRuleListType = Brateria.Enterprise.Activities.Validation.Settings.ValidationRules.ValidationRuleListType;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.ValidationRulesViewModels
{
    public class ValidationRuleListTypeFieldViewModel : ValidationRuleListTypeBaseViewModel
    {

        public ValidationRuleListTypeFieldViewModel(TreeViewItemViewModel parent, ValidationRuleListType.ValidationRuleListTypeBase type) : base(parent, type)
        {
            Settings = type as ValidationRuleListType.ValidationRuleListTypeField;
        }

        public ValidationRuleListType.ValidationRuleListTypeField Settings { get; set; }

        public string FieldName
        {

            get => Settings.FieldName;
            set
            {
                // Writes straight to the settings without raising a change notification.
                Settings.FieldName = value;
            }
        }
    }
}
