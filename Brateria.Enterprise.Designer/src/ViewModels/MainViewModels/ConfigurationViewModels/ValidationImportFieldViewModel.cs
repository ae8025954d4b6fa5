/*
 * Wraps one ValidationImportField as a tree node, so the designer can edit the field's name,
 * label, visibility, enabled state and value. Each property reads and writes the wrapped field
 * directly, so edits land in the object the caller passed in. Each setter raises a change
 * notification named after the property.
 */
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.ConfigurationViewModels
{
    public class ValidationImportFieldViewModel : TreeViewItemViewModel
    {
        #region Constructors

        public ValidationImportFieldViewModel(
            ValidationImportField field,
            CoreSettings settings,
            TreeViewItemViewModel parent)
            : base(parent, false)
        {
            // The field is stored as given, and every property below reads through it, so a null
            // field makes them throw.
            Field = field;
            Settings = settings;
        }

        #endregion

        #region Properties

        public ValidationImportField Field { get; set; }
        public CoreSettings Settings { get; set; }

        public string ImportFieldName
        {
            get { return Field.Name; }
            set
            {
                // Unlike the other setters, this one has no equality check, so assigning the same
                // name still raises a notification.
                Field.Name = value;
                OnPropertyChanged("ImportFieldName");
            }
        }

        public string ImportFieldLabel
        {
            get { return Field.Label; }
            set
            {
                // The other setters use string and bool inequality and skip the write and the
                // notification when the value is unchanged.
                if (Field.Label != value)
                {
                    Field.Label = value;
                    OnPropertyChanged("ImportFieldLabel");
                }
            }
        }

        public bool IsVisible
        {
            get { return Field.IsVisible; }
            set
            {
                if (Field.IsVisible != value)
                {
                    Field.IsVisible = value;
                    OnPropertyChanged("IsVisible");
                }
            }
        }

        public bool IsEnabled
        {
            get { return Field.IsEnabled; }
            set
            {
                if (Field.IsEnabled != value)
                {
                    Field.IsEnabled = value;
                    OnPropertyChanged("IsEnabled");
                }
            }
        }

        public string Value
        {
            get { return Field.Value; }
            set
            {
                if (Field.Value != value)
                {
                    Field.Value = value;
                    OnPropertyChanged("Value");
                }
            }
        }

        #endregion
    }
}
