/*
 * Edits a combobox entry of the validation form. It tags the wrapped field as a combobox, maps
 * alignment and content type onto the ValidationFormCombobox, and keeps the read-only flag on the
 * field itself.
 */
using System.ComponentModel.DataAnnotations;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.ViewModels.Dialogs.ValidationEditorViewModels
{
    public class DesignCombobox : DesignField
    {
        public DesignCombobox(ValidationField field, TreeViewItemViewModel parent, ValidationFormCombobox item = null) : base(field, item, parent)
        {
            Field.DesignFieldType = DesignFieldTypes.Combobox;
        }

        private ValidationFormCombobox Item => BaseItem as ValidationFormCombobox;
        
        #region [ Bindable properties ]

        /// <summary>
        /// Exposed as Alignment but stored in the model's HorizontalContentAlignment.
        /// </summary>
        [Display(Name = "Alignment", Order = 3, GroupName = "Appearance")]
        public DesignFieldHorizontalContentAlignment ContentAlignment
        {
            get => Item.HorizontalContentAlignment;
            set => Item.HorizontalContentAlignment = value;
        }
        
        /// <summary>
        /// Hidden from the grid and stored on Field, not on the form item, so it is kept with the
        /// field definition.
        /// </summary>
        [Display(AutoGenerateField = false)]
        public override bool IsReadOnly
        {
            get => Field.IsReadOnly;
            set => Field.IsReadOnly = value;
        }

        /// <summary>
        /// Like the other setters here, this raises no change notification.
        /// </summary>
        [Display(Name = "Content type", Order = 1, GroupName = "Content")]
        public ComboboxContentTypes ContentType
        {
            get => Item.ContentType;
            set => Item.ContentType = value;
        }

        #endregion
    }
}
