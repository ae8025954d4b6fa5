/*
 * Wraps the mapping rows for the field mapping dialog. The caller keeps the same list instance and
 * reads it back after the dialog closes.
 */
using Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;
using Brateria.Enterprise.Common.UI.Gui;
using System.Collections.Generic;

namespace Brateria.Enterprise.Designer.ViewModels.Dialogs.ValidationEditorViewModels
{
    public class DesignLookupFieldMappingDialogViewModel : ObservableObjectWithContext
    {
        public DesignLookupFieldMappingDialogViewModel(List<DesignLookupFieldMappingFieldViewModel> mappings)
        {
            Mappings = mappings;
        }

        public List<DesignLookupFieldMappingFieldViewModel> Mappings { get; set; }
    }
}
