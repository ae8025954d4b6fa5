/*
 * Presents one `LookupFieldMapping` as a dialog row. The setters write straight through to that
 * mapping object, so edits reach the instance held by the lookup settings without being copied
 * back.
 */
using Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;
using System.Collections.Generic;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.ViewModels.Dialogs.ValidationEditorViewModels
{
    public class DesignLookupFieldMappingFieldViewModel : ViewModelBase
    {
        public DesignLookupFieldMappingFieldViewModel(LookupFieldMapping field, List<string> lookupFields)
        {
            Field = field;
            LookupFieldsList = lookupFields;
        }

        #region Properties

        public LookupFieldMapping Field { get; set; }
        /// <summary>
        /// Shared by every row built in one dialog call, so all drop-downs offer the same choices.
        /// </summary>
        public List<string> LookupFieldsList { get; set; }

        #endregion

        #region Properties (settings)

        public string FieldName
        {
            get => Field.FieldName;
        }

        public bool IsInstantSearch
        {
            get => Field.IsInstantSearch;
            set
            {
                // The property changes only when the value actually differs, which avoids needless
                // notifications.
                if (Field.IsInstantSearch != value)
                {
                    Field.IsInstantSearch = value;
                    OnPropertyChanged("IsInstantSearch");
                }
            }
        }

        public string SelectedLookupField
        {
            get => Field.LookupName;
            set
            {
                // The value is written when the current name is null or whitespace, or when it
                // differs by case-sensitive comparison. Writing "" over "" still assigns and
                // notifies.
                if (string.IsNullOrWhiteSpace(Field.LookupName) || !Field.LookupName.Equals(value))
                {
                    Field.LookupName = value;
                    OnPropertyChanged("SelectedLookupField");
                }
            }
        }

        #endregion
    }
}
