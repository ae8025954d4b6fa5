/*
 * A plain text-box field view model that adds nothing to its base and passes the validation field
 * and owning view model straight through.
 */
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.ValidationPreview.Data.Validation.FieldsViewModels;
using Brateria.Enterprise.Structures;

namespace Brateria.Enterprise.ValidationPreview.Data.Validation.FieldsViewModels
{
    public class FieldTextboxViewModel : FieldBaseViewModel
    {
        public FieldTextboxViewModel(ValidationField field, BaseFieldsViewModel parent) : base(field, parent) { }
    }
}
