/*
 * Edits a list validation rule: its list type, its restriction flag and a child view model for the
 * chosen list type's own settings. RefreshType builds that child from the rule's ListTypeObject.
 * It runs in the constructor and again whenever Type changes, so TypeVm follows ListType.
 */
using System.Collections.Generic;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.ValidationRulesViewModels
{
    public class ValidationRuleListViewModel : ValidationRuleBaseViewModel
    {
        public ValidationRuleListViewModel(ValidationRuleBase item)
            : base(item)
        {
            RefreshType();
        }

        public ValidationRuleList Settings
        {
            get => Item as ValidationRuleList;
        }

        public ValidationRuleListTypes Type
        {
            get => Settings.ListType;
            set
            {
                if (value != Settings.ListType)
                {
                    Settings.ListType = value;
                    OnPropertyChanged(nameof(Type));
                    // Runs after ListType is stored, because RefreshType reads Settings.ListType
                    // rather than the new value.
                    RefreshType();
                }
            }
        }

        public bool IsRestricted
        {
            get => Settings.IsRestricted;
            set
            {
                if (value != Settings.IsRestricted)
                {
                    Settings.IsRestricted = value;
                    OnPropertyChanged(nameof(IsRestricted));
                }
            }
        }

        public IEnumerable<KeyValuePair<string, string>> TypesList
        {
            // Pairs from EnumHelper for each ValidationRuleListTypes value, bound to the type
            // selector.
            get => EnumHelper.GetAllValuesAndDescriptions<ValidationRuleListTypes>();
        }

        private TreeViewItemViewModel _typeVm;

        public TreeViewItemViewModel TypeVm
        {
            get => _typeVm;
            set
            {
                _typeVm = value;
                OnPropertyChanged(nameof(TypeVm));
            }
        }

        public void RefreshType()
        {
            // A list type other than the three handled here leaves TypeVm as it was. The same
            // ListTypeObject is passed to whichever child is built, so it must already be of the
            // matching settings type.
            if (Settings.ListType == ValidationRuleListTypes.Dictionary)
            {
                TypeVm = new ValidationRuleListTypeDictViewModel(this, Settings.ListTypeObject);
            }
            if (Settings.ListType == ValidationRuleListTypes.Fixed)
            {
                TypeVm = new ValidationRuleListTypeFixedViewModel(this, Settings.ListTypeObject);
            }
            if (Settings.ListType == ValidationRuleListTypes.ExtractionField)
            {
                TypeVm = new ValidationRuleListTypeFieldViewModel(this, Settings.ListTypeObject);
            }
        }

    }
}
