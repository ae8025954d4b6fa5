/*
 * Holds a page-comment dialog's state: the editable comment, optional author and timestamp shown
 * as metadata, a read-only flag and a stored close callback.
 */
using Brateria.Enterprise.Portal.Extensions;
using Brateria.Enterprise.Portal.Pages;
using Brateria.Enterprise.Portal.Shared;
using Telerik.Reporting;
using Microsoft.Extensions.Localization;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Portal.Data.ZoneSelection.Dialogs;

public class PageCommentDialogViewModel
{
    public PageCommentDialogViewModel(string comment, string? createdBy, DateTime? created, Action closeAction, bool isReadOnly = false)
    {
        Comment = comment;
        // A null author becomes empty, so CreatedBy is never null.
        CreatedBy = createdBy ?? string.Empty;
        Created = created;
        CloseAction = closeAction;
        IsReadOnly = isReadOnly;
    }

    public string Comment { get; set; }
    public string CreatedBy { get; }
    public DateTime? Created { get; }
    /// <summary>
    /// Shown as day-month-year with 24-hour time. Empty when there is no timestamp.
    /// </summary>
    public string CreatedDisplay => Created?.ToString("dd-MM-yyyy HH:mm:ss") ?? string.Empty;
    /// <summary>
    /// A whitespace-only author alone does not count as metadata. A timestamp always does.
    /// </summary>
    public bool HasMetadata => !string.IsNullOrWhiteSpace(CreatedBy) || Created.HasValue;

    internal Action CloseAction { get; set; }
    public bool IsReadOnly { get; set; }
}
