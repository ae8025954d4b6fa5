/*
 * Text-input view model for import fields. Beyond the base setup, it only copies the field's
 * default into Value, and skips a default that is null, empty or whitespace-only.
 */
using Brateria.Enterprise.Common.Structures;

using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;
using Brateria.Enterprise.Portal.Data.ImportBatch.FieldsViewModels;
namespace Brateria.Enterprise.Portal.Data.ImportBatch.FieldsViewModels;

public class ImportFieldTextboxViewModel : ImportFieldBaseViewModel
{
    public ImportFieldTextboxViewModel(ApiImportField field, ImportFieldsViewModel parent) : base(field, parent)
    {
        if (!string.IsNullOrWhiteSpace(field.DefaultValue))
        {
            this.Value = field.DefaultValue;
        }
    }
}
