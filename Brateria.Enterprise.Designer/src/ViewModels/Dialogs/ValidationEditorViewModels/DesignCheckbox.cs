/*
 * Edits a checkbox entry of the validation form. It tags the wrapped field as a checkbox and
 * passes Text and HorizontalAlignment straight through to the underlying ValidationFormCheckbox.
 */
using System.ComponentModel.DataAnnotations;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.ViewModels.Dialogs.ValidationEditorViewModels
{
    public class DesignCheckbox : DesignField
    {
        public DesignCheckbox(ValidationField field, TreeViewItemViewModel parent, ValidationFormCheckbox item = null) : base(field, item, parent)
        {
            Field.DesignFieldType = DesignFieldTypes.Checkbox;
        }
        
        #region [ Bindable properties ]

        /// <summary>
        /// Null if BaseItem is not a checkbox, in which case the properties below throw on access.
        /// </summary>
        private ValidationFormCheckbox Item => BaseItem as ValidationFormCheckbox;
        
        /// <summary>
        /// Writes go straight to the model without raising a change notification, unlike
        /// HorizontalAlignment below.
        /// </summary>
        [Display(Name = "Text", Order = 1, GroupName = "Appearance")]
        public string Text
        {
            get => Item.Text;
            set => Item.Text = value;
        }

        [Display(Name = "Horizontal Alignment", Order = 1, GroupName = "Appearance")]
        public DesignFieldHorizontalAlignment HorizontalAlignment
        {
            get => Item.HorizontalAlignment;
            set
            {
                Item.HorizontalAlignment = value;
                OnPropertyChanged(nameof(HorizontalAlignment));
            }
        }

        #endregion
    }
}
