using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Brateria.Enterprise.Portal.Data.Validation.FieldsViewModels;

namespace Brateria.Enterprise.Portal.Pages.Validation.Components
{
    /// <summary>
    /// Represents the validation textarea component.
    /// </summary>
    [Authorize]
    public class ValidationTextArea : ComponentBase
    {
        /// <summary>
        /// Gets or sets the field to hold in the textarea.
        /// </summary>
        [Parameter]
        public FieldComboboxViewModel Field { get; set; } = null!;

        /// <summary>
        /// Gets or sets the alignment of the text to the left, right or center.
        /// </summary>
        [Parameter]
        public string TextAlignment { get; set; } = null!;

        [Parameter]
        public string? Label { get; set; }

        /// <summary>
        /// Executes when the keys value is changed.
        /// </summary>
        private void KeyWasPressed(KeyboardEventArgs args)
        {
            // Enter validates this field directly against the parent's DocProcess, with no
            // read-only or selection check. The validation task is not awaited.
            if (args.Key == "Enter")
            {
                Field.ValidateField(Field.Parent!.DocProcess, true);
            }
        }

        /// <summary>
        /// Execute when the "value" is changed and user is not typing in the TextBox.
        /// </summary>
        /// <param name="args">the change event args</param>
        private void OnChanged(ChangeEventArgs args)
        {
        }

        /// <summary>
        /// Execute when the textarea is clicked into.
        /// </summary>
        /// <param name="args">the focus event args</param>
        private void FocusIn(FocusEventArgs args)
        {
        }
    }
}
