/*
 * Designer wrapper for a validation textbox that marks its field's design type as Textbox on
 * construction. It exposes the textbox's content alignment settings to the property grid, reading
 * and writing them directly on the underlying ValidationFormTextBox without raising change
 * notifications.
 */
using System.ComponentModel.DataAnnotations;
using System.Windows;
using Microsoft.Win32;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.Properties;

namespace Brateria.Enterprise.Designer.ViewModels.Dialogs.ValidationEditorViewModels
{
    public class DesignTextBox : DesignField
    {
        /// <summary>
        /// item defaults to null and is passed to the base constructor ahead of parent, the reverse
        /// of this signature's order.
        /// </summary>
        public DesignTextBox(ValidationField field, TreeViewItemViewModel parent, ValidationFormTextBox item = null) : base(field, item, parent)
        {
            Field.DesignFieldType = global::Brateria.Enterprise.Activities.Validation.Settings.DesignFieldTypes.Textbox;
        }

        /// <summary>
        /// Null when the base item is not a ValidationFormTextBox.
        /// </summary>
        private ValidationFormTextBox Item { get { return BaseItem as ValidationFormTextBox; } }

        [Display(Name = "Vertical content alignment", Order = 3, GroupName = "Appearance")]
        public DesignFieldVerticalContentAlignment VerticalContentAlignment { get { return Item.VerticalContentAlignment; } set { Item.VerticalContentAlignment = value; } }

        [Display(Name = "Horizontal content alignment", Order = 3, GroupName = "Appearance")]
        public DesignFieldHorizontalContentAlignment HorizontalContentAlignment { get { return Item.HorizontalContentAlignment; } set { Item.HorizontalContentAlignment = value; } }

    }
}
