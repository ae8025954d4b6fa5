/*
 * Wraps the visibility entries for the visibility dialog. The same list is read back after the
 * dialog closes to decide which entries are kept.
 */
using Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;
using Brateria.Enterprise.Common.UI.Gui;
using System.Collections.Generic;

namespace Brateria.Enterprise.Designer.ViewModels.Dialogs.ValidationEditorViewModels
{
    public class DesignLookupFieldVisibilityDialogViewModel : ObservableObjectWithContext
    {
        public DesignLookupFieldVisibilityDialogViewModel(List<LookupFieldVisibility> visibilities)
        {
            Visibilities = visibilities;
        }

        public List<LookupFieldVisibility> Visibilities { get; set; }
    }
}
