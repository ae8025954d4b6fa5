/*
 * Presents an import field as a checkbox by mapping between a bool and the string value held in
 * ExtractionResult. When the extraction field's locator is an OMR zone locator, the true and false
 * strings come from its ReturnValueTrue and ReturnValueFalse. Otherwise, reading treats empty or
 * whitespace, "0", "false", "f" and "n" as false and anything else as true, and writing stores the
 * bool's ToString().
 */
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Portal.Data.ImportBatch.FieldsViewModels
{
    public class ImportFieldCheckboxViewModel:ImportFieldBaseViewModel
    {
        public ImportFieldCheckboxViewModel(ApiImportField field, ImportFieldsViewModel parent) : base(field, parent)
        {
        }


        public bool BoolValue
        {
            get
            {
                if (this.ExtractionResult.ExtractionField.LocatorField is ZoneLocatorOmrField omr)
                {
                    // In OMR mode, only an exact, case-sensitive match with ReturnValueTrue counts
                    // as true.
                    return ExtractionResult.Value.Equals(omr.ReturnValueTrue);
                }

                // "0" is compared exactly, while the letter forms ignore case; for example "FALSE"
                // and "n" read as false, but "no" reads as true.
                if (string.IsNullOrWhiteSpace(this.Value) || this.Value.Equals("0") || this.Value.Equals("false", StringComparison.InvariantCultureIgnoreCase) || this.Value.Equals("f", StringComparison.InvariantCultureIgnoreCase) || this.Value.Equals("N", StringComparison.InvariantCultureIgnoreCase))
                { return false; }
                else { return true; }
            }
            set
            {

                if (this.ExtractionResult.ExtractionField.LocatorField is ZoneLocatorOmrField omr)
                {
                    ExtractionResult.Value = value ? omr.ReturnValueTrue : omr.ReturnValueFalse;
                }
                else
                {
                    // This stores "True" or "False", which read back as true and false through the
                    // default rule, because "False" matches the case-insensitive check.
                    ExtractionResult.Value = value.ToString();
                }

            }
        }
    }
}
