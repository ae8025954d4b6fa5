/*
 * Holds the file name edited in a document rename dialog, seeded from the current user file name,
 * and a close callback reachable only within the assembly.
 */
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Portal.Extensions;
using Brateria.Enterprise.Portal.Pages;
using Brateria.Enterprise.Portal.Shared;
using Telerik.Reporting;
using Microsoft.Extensions.Localization;

namespace Brateria.Enterprise.Portal.Data.ZoneSelection.Dialogs;

public class DocumentRenameDialogViewModel
{
    public DocumentRenameDialogViewModel(string userFileName,Action closeAction)
    {
        UserFileName = userFileName;
        CloseAction = closeAction;
        
    }
    public string UserFileName { get; set; }

    internal Action CloseAction { get; set; }

}
