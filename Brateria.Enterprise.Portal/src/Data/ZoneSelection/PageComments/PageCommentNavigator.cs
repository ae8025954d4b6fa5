/*
 * Navigates the page comments of every document in the batch and steers the image viewer to the
 * chosen one. Targets are rebuilt on each call from each document's first media item, taking its
 * validation pages in index order, so the list runs document by document and then page by page.
 * Moving by id, moving to the previous or next comment, and the position and count all resolve a
 * target from that list. Each target then goes to the private MoveToComment, which resets the
 * actions panel, switches document and page, selects the matching zone and refreshes the view
 * regions before opening the comment dialog.
 */
#nullable disable
namespace Brateria.Enterprise.Portal.Data.ZoneSelection.PageComments;

internal sealed class PageCommentNavigator(ZoneSelectionBatchViewModel vm)
{
    /// <summary>
    /// Falls back to the first comment in the batch when the id is not found, and does nothing when
    /// the batch has no comments.
    /// </summary>
    internal void MoveToComment(Guid commentId)
    {
        (
            Portal.Data.Shared.StructureViewModels.TreeDocumentViewModel document,
            Common.Structures.ValidationPage page,
            Guid selectedCommentId
        )? target = FindComment(commentId) ?? FindFirstComment();
        if (target is null) return;

        MoveToComment(target.Value.document, target.Value.page, target.Value.selectedCommentId);
    }

    internal int PageCommentCount => GetPageCommentTargets().Count;

    /// <summary>
    /// One-based position of the current comment in the target list, or 0 when the list is empty. A
    /// selected zone whose id is in the list wins. Otherwise the first comment on the viewer's
    /// current page of the current document is used, and otherwise 1. For example, with three
    /// targets and the second one's zone selected, the result is 2.
    /// </summary>
    internal int PageCommentIndexViewer
    {
        get
        {
            var targets = GetPageCommentTargets();
            if (!targets.Any()) return 0;

            Guid? selectedCommentId = vm.ImageViewerViewModel
                                         ?.PageCommentZones
                                         ?.FirstOrDefault(p => p.GetIsSelected())
                                         ?.Id;
            if (selectedCommentId is not null)
            {
                var selectedCommentIndex =
                    targets.FindIndex(p => p.CommentId == selectedCommentId.Value);
                if (selectedCommentIndex >= 0) return selectedCommentIndex + 1;
            }

            // With no viewer the page index is -1, so no target matches and the getter returns 1.
            var currentPageIndex = vm.ImageViewerViewModel?.PageIndex ?? -1;
            var commentIndex = targets.FindIndex(p => ReferenceEquals(p.Document, vm.CurrentDocumentViewer) &&
                                                      p.Page.Index == currentPageIndex);
            if (commentIndex < 0) return 1;

            return commentIndex + 1;
        }
    }

    internal void SelectPrevPageComment()
    {
        SelectPageComment(-1);
    }

    internal void SelectNextPageComment()
    {
        SelectPageComment(1);
    }

    /// <summary>
    /// Like GetPageCommentTargets, only the first media item's pages are searched, and the first
    /// document holding the id wins.
    /// </summary>
    private (
        Portal.Data.Shared.StructureViewModels.TreeDocumentViewModel document,
        Common.Structures.ValidationPage page,
        Guid commentId
    )? FindComment(Guid commentId)
    {
        foreach (var concretedoc in vm.Documents)
        {
            var doc = concretedoc.Document;
            var page = doc?.Media?.FirstOrDefault()
                                ?.ValidationPages?.FirstOrDefault(p => p.Comments?.Any(q => q.Id == commentId) ==
                                                                       true);
            if (page is not null) return (concretedoc, page, commentId);
        }

        return null;
    }

    private (
        Portal.Data.Shared.StructureViewModels.TreeDocumentViewModel document,
        Common.Structures.ValidationPage page,
        Guid commentId
    )? FindFirstComment()
    {
        var target = GetPageCommentTargets().FirstOrDefault();
        return target is not null ? (target.Document, target.Page, target.CommentId) : null;
    }

    /// <summary>
    /// Steps from the current one-based position and clamps to the list bounds rather than
    /// wrapping. With four targets and position 4, an offset of +1 gives Min(4, 3) = 3, so the last
    /// comment stays selected. From position 1, an offset of -1 gives Max(-1, 0) = 0.
    /// </summary>
    private void SelectPageComment(int offset)
    {
        var targets = GetPageCommentTargets();
        if (!targets.Any()) return;

        var nextIndex = PageCommentIndexViewer - 1;
        if (nextIndex < 0)
            nextIndex = offset < 0 ? targets.Count - 1 : 0;
        else
            nextIndex = Math.Max(Math.Min(nextIndex + offset, targets.Count - 1), 0);

        var target = targets[nextIndex];
        MoveToComment(target.Document, target.Page, target.CommentId);
    }

    private List<PageCommentTarget> GetPageCommentTargets()
    {
        var targets = new List<PageCommentTarget>();
        foreach (var document in vm.Documents)
        {
            var validationPages = document.Document?.Media?.FirstOrDefault()?.ValidationPages;
            if (validationPages is null) continue;

            // Comments keep their stored order within a page, and pages with null Comments add
            // nothing.
            foreach (var page in validationPages.OrderBy(p => p.Index))
            {
                if (page.Comments is null) continue;

                targets.AddRange(page.Comments.Select(comment =>
                    new PageCommentTarget(document, page, comment.Id)));
            }
        }

        return targets;
    }

    private void MoveToComment(Portal.Data.Shared.StructureViewModels.TreeDocumentViewModel document,
                               Common.Structures.ValidationPage page,
                               Guid commentId)
    {
        // Resets the actions panel before switching pages, so that no other action item stays open
        // beside the comment dialog.
        ShowPageCommentNavigation();

        if (!ReferenceEquals(vm.CurrentDocumentViewer, document)) vm.CurrentDocumentViewer = document;

        // The viewer's page index is one-based while page.Index is zero-based. The zones are
        // rebuilt after the page change so the lookup below sees the new page's comments.
        vm.ImageViewerViewModel.PageIndexViewer = page.Index + 1;
        vm.ImageViewerViewModel.UpdatePageCommentZones(false);

        // If the id is not among the rebuilt zones, the page's first zone is selected instead. A
        // page with no zones ends the move without opening the dialog.
        var selectedComment =
            vm.ImageViewerViewModel.PageCommentZones.FirstOrDefault(p => p.Id == commentId) ??
            vm.ImageViewerViewModel.PageCommentZones.FirstOrDefault();
        if (selectedComment is null) return;

        selectedComment.IsSelected = true;

        vm.StateHasChanged(ViewRegions.Zones);
        vm.StateHasChanged(ViewRegions.ZoomToSelectedField);
        vm.StateHasChanged?.Invoke(ViewRegions.ActiveDocIntoView);
        vm.StateHasChanged?.Invoke(ViewRegions.ActiveZoneIntoView);
        vm.ImageViewerViewModel.ShowPageCommentDialog(true);
    }

    internal void HideReadOnlyPageCommentDialog()
    {
        // Closes the dialog only when it is read-only, so an editable comment dialog is left open.
        if (vm.PageCommentDialogVm?.IsReadOnly != true) return;

        vm.PageCommentDialogVm = null;
        vm.StateHasChanged?.Invoke(ViewRegions.Dialogs);
    }

    private void ShowPageCommentNavigation()
    {
        vm.IsActionsMenuExpanded = true;
        // Clears each action item's sub-items and deselects it, and comment-adding mode is
        // switched off.
        foreach (var actionItem in vm.ActionItems)
        {
            actionItem.Items.Clear();
            actionItem.IsSelected = false;
        }

        vm.ImageViewerViewModel.IsCommentAdding = false;
        vm.StateHasChanged?.Invoke(ViewRegions.Actions);
    }

    /// <summary>
    /// Failures from the interop call are logged and not rethrown, so awaiting callers continue
    /// normally.
    /// </summary>
    internal async Task EnablePageCommentDialogDraggable(Microsoft.JSInterop.IJSRuntime jsRuntime)
    {
        try
        {
            var jsInterop = new JsInteropZoneSelection(jsRuntime);
            await jsInterop.EnableDraggableByHeader("draggable-pagecomment", "windowheader");
        }
        catch (Exception ex)
        {
            vm.LogError(ex, "Error enabling PageCommentDialog draggable functionality");
        }
    }

    internal async Task EnableDocumentNoteDialogDraggable(Microsoft.JSInterop.IJSRuntime jsRuntime)
    {
        try
        {
            var jsInterop = new JsInteropZoneSelection(jsRuntime);
            await jsInterop.EnableDraggableByHeader("draggable-documentnote", "windowheader");
        }
        catch (Exception ex)
        {
            vm.LogError(ex, "Error enabling DocumentNoteDialog draggable functionality");
        }
    }

    /// <summary>
    /// Holds one comment's location: the document, the page and the comment id used to select its
    /// zone.
    /// </summary>
    private sealed class PageCommentTarget(Portal.Data.Shared.StructureViewModels.TreeDocumentViewModel document,
                                           Common.Structures.ValidationPage page,
                                           Guid commentId)
    {
        public Portal.Data.Shared.StructureViewModels.TreeDocumentViewModel Document { get; } = document;

        public Common.Structures.ValidationPage Page { get; } = page;

        public Guid CommentId { get; } = commentId;
    }
}
