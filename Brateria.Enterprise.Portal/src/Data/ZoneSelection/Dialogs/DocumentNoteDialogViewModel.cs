/*
 * Holds the note text edited in a document note dialog and the close callback given at
 * construction, which only code in the same assembly can reach.
 */
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Portal.Extensions;
using Brateria.Enterprise.Portal.Pages;
using Brateria.Enterprise.Portal.Shared;
using Telerik.Reporting;
using Microsoft.Extensions.Localization;
using Brateria.Enterprise.Common;
using Serilog;

namespace Brateria.Enterprise.Portal.Data.ZoneSelection.Dialogs;

public class DocumentNoteDialogViewModel
{
    public DocumentNoteDialogViewModel( string note,Action closeAction)
    {
        Note = note;
        CloseAction = closeAction;
        
    }
    public string Note { get; set; }

    internal Action CloseAction { get; set; }

}
