/*
 * Lookup editor backed by a lookup validation rule. The rule is chosen by name from the lookup
 * validation rules. The mapping and visibility entries are hidden from the generated grid and
 * their dialog methods do nothing, so the base commands run but leave the settings untouched.
 */
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace Brateria.Enterprise.Designer.ViewModels.Dialogs.ValidationEditorViewModels
{
    public class DesignLookupValidationRule : DesignLookupBase
    {
        #region Member Variables

        List<string>? _itemsList;

        #endregion

        #region Construction

        public DesignLookupValidationRule(ValidationFormLookupValidationRule item, ValidationEditorDialogViewModel parent) : base(item, parent)
        {
        }


        #endregion

        #region Properties

        [Display(Name = "Source", GroupName = "Lookup", Order = 2)]
        public string? SelectedItem
        {
            get => ((ValidationFormLookupValidationRule)Settings).ValidationRule?.Name;
            set
            {
                // An exact, case-sensitive name is required. An unknown name, or a rule that is
                // not a `ValidationRuleLookup`, leaves `ValidationRule` null.
                ValidationFormLookupValidationRule lookupDatabase = (ValidationFormLookupValidationRule)Settings;
                if (lookupDatabase.ValidationRule == null || !lookupDatabase.ValidationRule.Name.Equals(value))
                {
                    lookupDatabase.ValidationRule = ValidationRulesCollection.LookupValidationRules.FirstOrDefault(p => p.Name.Equals(value)) as ValidationRuleLookup;
                }
            }
        }

        [Display(AutoGenerateField = false)]
        public List<string> ItemsList
        {
            get
            {
                if (_itemsList == null)
                {
                    _itemsList = [];
                }

                // The same list instance is refilled on every read, sorted by rule name.
                _itemsList.Clear();
                _itemsList.AddRange(ValidationRulesCollection.LookupValidationRules.OrderBy(p => p.Name).Select(p => p.Name));
                return _itemsList;
            }
        }

        /// <summary>
        /// Both overrides exist only to set `AutoGenerateField=false`; the values stay null.
        /// </summary>
        [Display(AutoGenerateField=false)]
        public override string FieldMapping
        {
            get;
        }

        [Display(AutoGenerateField=false)]
        public override string FieldVisibility
        {
            get;
        }

        #endregion


        #region Methods

        /// <summary>
        /// Intentionally empty, so the inherited command never opens a dialog for this lookup type.
        /// </summary>
        protected override void LookupFieldMapping()
        {
        }

        protected override void LookupFieldVisibility()
        {
        }

        #endregion
    }
}
