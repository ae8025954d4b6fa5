using Brateria.Enterprise.Activities.Validation;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Brateria.Enterprise.ValidationPreview.Data.Validation.FieldsViewModels
{
    /// <summary>
    /// Field combobox view model
    /// </summary>
    public class FieldComboboxViewModel : FieldBaseViewModel
    {
        private string OrgValue { get; set; }

        /// <summary>
        /// Validation rule object, mind 'Restricted' property
        /// </summary>
        public ValidationRuleList? Settings => Field.ValidationRule as ValidationRuleList;

        private ObservableCollection<ValidationListItem> _items;
        /// <summary>
        /// Available item list
        /// </summary>
        public ObservableCollection<ValidationListItem> Items
        {
            get
            {
                if (_items == null)
                    _items = [];
                return _items; 
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="field"></param>
        /// <param name="parent"></param>
        public FieldComboboxViewModel(ValidationField field, BaseFieldsViewModel parent) : base(field, parent)
        {
            if (Settings != null)
                RefreshItems();
        }

        /// <summary>
        /// Field ccs class
        /// </summary>
        public override string Class
        {
            get
            {
                // A selected field takes this class regardless of read-only or validity.
                if (IsSelection)
                    return "field-combobox-selected";
                if (IsReadOnly)
                    return "";
                else if (IsValid)
                    return "field-combobox-valid";
                else
                    return "field-combobox-invalid";
            }
            set { base.Class = value; }
        }

        /// <summary>
        /// Refresh combobox items 
        /// </summary>
        public void RefreshItems()
        {
            if (Settings != null)
            {
#pragma warning disable IDE0045 // Convert to conditional expression
                var values = Settings.ListTypeObject.GenerateValues((Parent as FieldsViewModel).Document, (Parent as FieldsViewModel).DocProcess, Settings.AllowEmptyField);
#pragma warning restore IDE0045 // Convert to conditional expression

                // NOTE: Don't reinstantiate Items, it causes IComboboxItems and IValidationFields to desync
                Items.Clear();
                // Items is refilled in place, so any code holding this collection sees the new
                // contents.
                values.ForEach(p => Items.Add(p));
            }
            else
            {
                // Script: Triggers a recalculation of an individual combobox list
                var selected = SelectedDisplayValue;
                Parent.BaseParent.ScriptEventHelper.ProcessBeforeComboBoxDropDown((Parent as FieldsViewModel).Document, this, (Parent as FieldsViewModel).Settings.Name);
                // Re-applies the display text chosen before the script ran. If the list no longer
                // holds it and it is non-blank, the setter leaves the field unchanged.
                SelectedDisplayValue = selected;
            }
        }

        /// <summary>
        /// Combobox selected display value
        /// </summary>
        public string SelectedDisplayValue
        {
            get
            {
                // If the display value is not in the list, add it
                if (!Items.Any(p => !string.IsNullOrWhiteSpace(p.DisplayValue) && p.DisplayValue.Equals(Field.ExtractionResult.DisplayValue, StringComparison.OrdinalIgnoreCase)) && !string.IsNullOrWhiteSpace(Value))
                    Items.Add(new ValidationListItem(Field.ExtractionResult.DisplayValue, Field.ExtractionResult.Value));

                return Field.ExtractionResult.DisplayValue;
            }
            set
            {
                // Set only on the first assignment, with null stored as "". It keeps the text from
                // before the first change, which ValidateField compares against to decide whether
                // to run the after-change script.
                if (OrgValue == null)
                    OrgValue = Field.ExtractionResult.DisplayValue ?? "";

                // Copied to a List for FindIndex. The copy keeps the order of Items, so index i
                // addresses the same item in Items.
                List<ValidationListItem> items = [.. Items];
                // Blank display texts never match, and case is ignored, so "abc" selects an item
                // shown as "ABC".
                int i = items.FindIndex(p => !string.IsNullOrWhiteSpace(p.DisplayValue) && p.DisplayValue.Equals(value, StringComparison.OrdinalIgnoreCase));
                if (i != -1)
                {
                    if (!Field.ExtractionResult.Value.Equals(Items[i].Value, StringComparison.OrdinalIgnoreCase) && !Field.ExtractionResult.DisplayValue.Equals(Items[i].DisplayValue, StringComparison.OrdinalIgnoreCase))
                        Field.ExtractionResult.IsValidationModified = true;

                    Field.ExtractionResult.Value = Items[i].Value;
                    // Falls back to the stored value when the item has no display text. First()
                    // throws if the result has no alternatives.
                    Field.ExtractionResult.Alternatives.First().DisplayValue = Items[i].DisplayValue ?? Items[i].Value;
                }
                else if (string.IsNullOrWhiteSpace(value))
                {
                    // Blank input clears both the stored value and the display text. Other
                    // unlisted text is ignored.
                    Field.ExtractionResult.Value = "";
                    Field.ExtractionResult.Alternatives.First().DisplayValue = "";
                }
                // Don't set value if value is not in the Items list. Trying to select a "null" value from the combobox is the same as no selection which is OK.
            }
        }

        /// <summary>
        /// Called when .e.g. HighLight is clicked.
        /// </summary>
        public override void UpdateFieldValue(string value, double x1, double y1, double width, double height, int pageIndex, int mediaIndex)
        {
            base.UpdateFieldValue(value, x1, y1, width, height, pageIndex, mediaIndex);

            // Runs after the base update, so the restricted check sees the new value.
            if (Settings?.IsRestricted == true)
            {
                ValidateRestrictedSelection();
            }
        }

        /// <summary>
        /// Validates a combobox field with the RESTRICTED setting enabled. Restricted ensures that the selected value
        /// is from an approved list and is not just a free-text entry.
        /// </summary>
        /// <remarks>
        /// Extracts the current alternative and runs it through the ValidationRuleList's validation engine.
        /// Updates the alternative's IsValidationRuleValid flag and ErrDescription based on the result.
        /// </remarks>
        private void ValidateRestrictedSelection()
        {
            var currentAlternative = Field.ExtractionResult.Alternatives.FirstOrDefault();
            // With no alternative there is nothing to check, and no flags are touched.
            if (currentAlternative is null) return;

            try
            {
                var parent = Parent as FieldsViewModel;
                var settings = Settings!.ValidateAlternatives(
                    parent?.Document,
                    Field.ExtractionResult,
                    currentAlternative,
                    null,
                    parent?.DocProcess,
                    new Progress<ProgressMessage>(),
                    CancellationToken.None,
                    parent?.Settings);

                currentAlternative.IsValidationRuleValid = settings.IsValidAll;
                // The error text is cleared on success so an earlier message does not linger.
                currentAlternative.ErrDescription = settings.IsValidAll ? "" : settings.ErrDescription;
            }
            catch (Exception ex)
            {
                // Any failure inside the rule marks the alternative invalid and shows the
                // exception message instead of propagating.
                currentAlternative.IsValidationRuleValid = false;
                currentAlternative.ErrDescription = ex.Message;
            }
        }

        /// <summary>
        /// Runs all validations rules
        /// </summary>
        internal override void ValidateField(IDocumentProcess docProcess, bool moveToNextField = true)
        {
            // Compares case-sensitively, unlike the setter. OrgValue is updated before the script
            // runs, so the script fires once per changed display text.
            if ((string.IsNullOrWhiteSpace(OrgValue) && !string.IsNullOrWhiteSpace(Field.ExtractionResult.DisplayValue)) || OrgValue?.Equals(Field.ExtractionResult.DisplayValue) == false)
            {
                OrgValue = Field.ExtractionResult.DisplayValue;
                // Script: Executed after the user makes a selection in the dropdown combobox.
                Parent.BaseParent.ScriptEventHelper.ProcessAfterFieldChanged((Parent as FieldsViewModel).Document, Field.ExtractionResult, (Parent as FieldsViewModel).Settings.Name);
            }

            // When only display text is present, it doubles as the stored value before base
            // validation runs.
            if (string.IsNullOrWhiteSpace(Field.ExtractionResult.Value) && !string.IsNullOrWhiteSpace(Field.ExtractionResult.DisplayValue))
                Field.ExtractionResult.Value = Field.ExtractionResult.DisplayValue;

            base.ValidateField(docProcess, moveToNextField);
        }
    }
}
