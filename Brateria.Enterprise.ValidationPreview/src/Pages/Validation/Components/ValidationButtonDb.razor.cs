/*
 * Lookup button component: a click passes the whole lookup button settings object to the parent
 * view model's ExecuteLookup, not just a name as the plain button does.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;
using Brateria.Enterprise.ValidationPreview.Data;
using Brateria.Enterprise.ValidationPreview.Data.Validation.FieldsViewModels;

namespace Brateria.Enterprise.ValidationPreview.Pages.Validation.Components
{
    public partial class ValidationButtonDb
    {
        [Parameter] public ValidationFormLookupButton Btn { get; set; } = default!;
        [Parameter] public BaseFieldsViewModel Parent { get; set; } = default!;
        /// <summary>
        /// Unlike ValidationButton, Class has no default and may be null.
        /// </summary>
        [Parameter] public string ?Class { get; set; }
        [Parameter] public bool AddMargins { get; set; }

        private void Click(MouseEventArgs e)
        {
            Parent.ExecuteLookup(Btn);
        }

    }
}
