/*
 * Button component that sends a click to its parent fields view model by the button's name; Class
 * defaults to "btncomptopmargin".
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;
using Brateria.Enterprise.ValidationPreview.Data;

namespace Brateria.Enterprise.ValidationPreview.Pages.Validation.Components
{
    public partial class ValidationButton
    {
        [Parameter] public ValidationFormButton Btn { get; set; } = default!;
        [Parameter] public BaseFieldsViewModel Parent { get; set; } = default!;
        [Parameter] public string Class { get; set; } = "btncomptopmargin";
        [Parameter] public bool AddMargins { get; set; }

        private void Click(MouseEventArgs e)
        {
                // Only the name is passed, so Parent must be able to find the button's action from
                // Btn.Name.
                Parent.ButtonClicked(Btn.Name);
        }
    }
}
