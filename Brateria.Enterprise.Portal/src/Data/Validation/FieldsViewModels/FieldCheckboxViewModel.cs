/*
 * Presents a validation field as a checkbox by mapping its text value to a bool and back. OMR zone
 * fields compare and write the locator field's own true and false return values. Other fields read
 * blank, "0", "false", "f" or "N" (case-insensitive) as false and anything else as true.
 */
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Activities.Validation.Settings;
using System;

namespace Brateria.Enterprise.Portal.Data.Validation.FieldsViewModels
{
    public class FieldCheckboxViewModel : FieldBaseViewModel
    {
        public FieldCheckboxViewModel(ValidationField field, BaseFieldsViewModel parent) : base(field, parent)
        {
        }

        public bool BoolValue
        {
            get
            {
                // The OMR branch reads ExtractionResult.Value, not the "|"-joined Value of the
                // base class.
                if (Field.ExtractionResult.ExtractionField.LocatorField is ZoneLocatorOmrField omrField)
                {
                    return Field.ExtractionResult.Value.Equals(omrField.ReturnValueTrue);
                }

                if (string.IsNullOrWhiteSpace(Value) || Value.Equals("0") || Value.Equals("false", StringComparison.InvariantCultureIgnoreCase) || Value.Equals("f", StringComparison.InvariantCultureIgnoreCase) || Value.Equals("N", StringComparison.InvariantCultureIgnoreCase))
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            set
            {
                if (Field.ExtractionResult.ExtractionField.LocatorField is ZoneLocatorOmrField omrField)
                {
                    Field.ExtractionResult.Value = value ? omrField.ReturnValueTrue : omrField.ReturnValueFalse;
                     return;
                }

                // Writes "True" or "False", which the getter reads back correctly because "False"
                // matches "false" ignoring case. This bypasses the base Value setter, so
                // IsModified and the alternatives are left as they were.
                Field.ExtractionResult.Value = value.ToString();
            }
        }
    }
}
