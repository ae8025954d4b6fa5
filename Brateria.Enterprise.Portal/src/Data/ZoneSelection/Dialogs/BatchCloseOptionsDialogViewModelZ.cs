/*
 * Holds the state of a batch close options dialog: whether closing is allowed, a note prefilled
 * from the last note, the chosen option and whether the dialog is shown.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using Microsoft.Identity.Web;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Portal.Data.ZoneSelection.Dialogs;
using Brateria.Enterprise.Processing.Contracts;
using Brateria.Enterprise.Structures;

namespace Brateria.Enterprise.Portal.Data.ZoneSelection.Dialogs;
public class BatchCloseOptionsDialogViewModelZ
{
    public BatchCloseOptionsDialogViewModelZ(bool canClose, string lastNote)
    {
        CanClose = canClose;
        Note = lastNote;
    }

    public string Note { get; set; }

    public BatchCloseOptions Option { get; set; }

    public bool CanClose { get; set; }

    public bool IsVisible { get; set; }
}
