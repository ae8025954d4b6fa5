/*
 * Holds a document removal dialog's fixed title, message and whether the detach-children option is
 * offered, plus the user's choices and a close callback taking two strings and a flag.
 */
using Brateria.Enterprise.Portal.Extensions;
using Brateria.Enterprise.Portal.Pages;
using Brateria.Enterprise.Portal.Shared;
using Telerik.Reporting;
using Microsoft.Extensions.Localization;

namespace Brateria.Enterprise.Portal.Data.ZoneSelection.Dialogs;

public class DocumentRemovalDialogViewModel
{
    public DocumentRemovalDialogViewModel(
        string title,
        string message,
        bool showDetachChildren,
        Action<string, string, bool> closeAction)
    {
        Title = title;
        Message = message;
        ShowDetachChildren = showDetachChildren;
        CloseAction = closeAction;
    }

    public string Title { get; }

    public string Message { get; }

    public bool ShowDetachChildren { get; }

    public bool DetachChildren { get; set; }

    public Action<string, string, bool> CloseAction { get; }

    /// <summary>
    /// Both text inputs start empty rather than null.
    /// </summary>
    public string RefusalGroundsFromRemoving { get; set; } = string.Empty;

    public string CommentFromRemoving { get; set; } = string.Empty;
}
