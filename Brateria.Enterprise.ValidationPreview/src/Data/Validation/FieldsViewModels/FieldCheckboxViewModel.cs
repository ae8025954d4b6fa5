/*
 * Shows a field as a checkbox by mapping its text value to a bool and back. Fields located by an
 * OMR zone use that locator's configured true and false return values. Other fields treat blank
 * and a few common false spellings as false and anything else as true, and store bool.ToString().
 */
using System;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Microsoft.Extensions.Localization;

namespace Brateria.Enterprise.ValidationPreview.Data.Validation.FieldsViewModels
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
            // The OMR path compares the raw ExtractionResult.Value rather than the joined Value.
            if (Field.ExtractionResult.ExtractionField.LocatorField is ZoneLocatorOmrField omrFieldLocator)
            {
               return Field.ExtractionResult.Value.Equals(omrFieldLocator.ReturnValueTrue);
            }

            // Blank, "0", "false", "f" and "n" (case-insensitive except "0") give false; "1",
            // "yes" or "x" give true.
            if (string.IsNullOrWhiteSpace(Value) || Value.Equals("0") || Value.Equals("false", StringComparison.InvariantCultureIgnoreCase) || Value.Equals("f", StringComparison.InvariantCultureIgnoreCase) || Value.Equals("N", StringComparison.InvariantCultureIgnoreCase))
            {
               return false;
            }

            return true;
         }
         set 
         {
            if (Field.ExtractionResult.ExtractionField.LocatorField is ZoneLocatorOmrField omrFieldLocator)
            {
               Field.ExtractionResult.Value = value ? omrFieldLocator.ReturnValueTrue : omrFieldLocator.ReturnValueFalse;

               return;
            }

            // bool.ToString() writes "True" or "False"; "False" matches the case-insensitive
            // "false" check above.
            Field.ExtractionResult.Value = value.ToString();
         }
      }
   }
}
