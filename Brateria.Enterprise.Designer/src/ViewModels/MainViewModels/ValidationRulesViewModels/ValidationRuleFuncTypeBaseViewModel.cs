/*
 * Wraps a validation function's settings object as a tree node so a view can bind to its
 * FormatValue flag, writing through to the FunctionBase and notifying only on a real change.
 * Derived view models reuse BaseSettings for their own typed access.
 */
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules.ValidationRuleFunctions;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.ValidationRulesViewModels
{


    public class ValidationRuleFuncTypeBaseViewModel : TreeViewItemViewModel
    {
        public ValidationRuleFuncTypeBaseViewModel(TreeViewItemViewModel parent, FunctionBase type) : base(parent, false)
        {
            BaseSettings = type;
        }

        /// <summary>
        /// Nothing here checks BaseSettings for null, and FormatValue reads it directly, so it must
        /// be assigned before a view binds.
        /// </summary>
        public FunctionBase BaseSettings
        {
            get;set;
        }

        public bool FormatValue
        {
            get
            {
                return BaseSettings.FormatValue;
            }
            set
            {
                if (BaseSettings.FormatValue != value)
                {
                    BaseSettings.FormatValue = value;
                    OnPropertyChanged(nameof(FormatValue));
                }
            }
        }
     
    }
}
