/*
 * Edits a function-type validation rule and keeps a child view model matched to the chosen
 * function type. The constructor and the FunctionType setter both call RefreshType, which replaces
 * FunctionTypeVm. VAT and SSN get a country picker built over Settings.FunctionTypeObject, and
 * IBAN gets none. The setter raises its own notification before RefreshType assigns
 * FunctionTypeVm, which then raises its own.
 */
using System.Collections.Generic;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.ValidationRulesViewModels
{
    public class ValidationRuleFunctionViewModel : ValidationRuleBaseViewModel
    {
        public ValidationRuleFunctionViewModel(ValidationRuleBase item) : base(item)
        {
            RefreshType();
        }

        public ValidationRuleFunction Settings
        {
            get => Item as ValidationRuleFunction;
        }

        public ValidationRuleFunctionTypes FunctionType
        {
            get => Settings.FunctionType;
            set
            {
                if (Settings.FunctionType != value)
                {
                    // RefreshType switches on Settings.FunctionType, so the new value must be
                    // stored before it is called.
                    Settings.FunctionType = value;
                    OnPropertyChanged(nameof(FunctionType));

                    RefreshType();
                }
            }
        }

        public IEnumerable<KeyValuePair<string, string>> FunctionTypesList => EnumHelper.GetAllValuesAndDescriptions<ValidationRuleFunctionTypes>();

        private TreeViewItemViewModel _functionTypeVm;
        public TreeViewItemViewModel FunctionTypeVm
        {
            get => _functionTypeVm;
            set
            {
                _functionTypeVm = value;
                OnPropertyChanged(nameof(FunctionTypeVm));
            }
        }



        public void RefreshType()
        {
            switch (Settings.FunctionType)
            {
                case ValidationRuleFunctionTypes.Vat:
                case ValidationRuleFunctionTypes.Ssn:
                    FunctionTypeVm = new ValidationRuleFunctTypeCountryBaseViewModel(this, Settings.FunctionTypeObject);
                    break;

                case ValidationRuleFunctionTypes.Iban:
                    // IBAN has no extra settings, so the bound child view model is cleared.
                    FunctionTypeVm = null;
                    break;

                // Any unlisted enum value throws, including from the constructor, so a new
                // ValidationRuleFunctionTypes member needs a case here before a rule of that type
                // can be opened.
                default: throw new System.Exception("Unhandled validation rule function type: " + Settings.FunctionType.ToString()); 
            }
        }
    }
}
