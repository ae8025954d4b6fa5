/*
 * Keeps the search text, the result list and the selected result for the zone selection view
 * model, and turns them into viewer navigation and screen refreshes. Changing SearchText cancels
 * any running search and arms a new one. Whitespace text clears the results at once, while other
 * text waits for the caller to invoke SearchContent. SearchContent queues behind earlier runs
 * through the run coordinator and applies its results only while it is still the latest run.
 * Results passed to ReplaceResults belong to this class, which disposes them when they are
 * replaced or through DisposeResults.
 */
using Microsoft.Extensions.Logging;
using Brateria.Enterprise.Common.Structures;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Brateria.Enterprise.Portal.Data.ZoneSelection.ContentSearch
{
    internal sealed class ContentSearchCoordinator : IDisposable
    {
        /// <summary>
        /// Shared view model; this class reads its documents, current document and image viewer,
        /// and raises its refresh callbacks.
        /// </summary>
        private readonly ZoneSelectionBatchViewModel _vm;
        private bool _disposed;
        private readonly ContentSearchService _contentSearchService = new ContentSearchService();
        private readonly ContentSearchRunCoordinator _contentSearchRunCoordinator = new ContentSearchRunCoordinator();
        private List<ContentSearchResult>? _contentSearchResults;
        private ContentSearchResult? _selectedSearchResult;
        private List<ContentSearchResult>? _selectedSearchResultList;
        internal DateTime LastUpdate { get; set; } = DateTime.MinValue;
        /// <summary>
        /// Stamped on every SearchText assignment, even one that leaves the text unchanged.
        /// </summary>
        internal DateTime LastUpdateGlobal { get; set; } = DateTime.MinValue;
        /// <summary>
        /// Set when the text changes and cleared when SearchContent starts, so each text change
        /// allows one search; a second call without new text returns false.
        /// </summary>
        private bool CanContentSearch { get; set; } = false;

        private string _contentSearchText = "";
        private bool _contentSearchVisibility;

        internal ContentSearchCoordinator(ZoneSelectionBatchViewModel vm)
        {
            _vm = vm;
        }

        internal string SearchText
        {
            get => _contentSearchText;
            set
            {
                LastUpdateGlobal = DateTime.Now;

                if (_contentSearchText == value)
                    return;

                // Cancelling here makes any in-flight run fail its IsCurrent checks, so stale
                // results for the old text are disposed rather than shown.
                CanContentSearch = true;
                _contentSearchRunCoordinator.CancelActiveRun();
                _vm.LogDebug("Set ContentSearchText " + value);
                _contentSearchText = value;

                // Only empty or whitespace text acts at once; any other text starts no search
                // here.
                if (String.IsNullOrWhiteSpace(_contentSearchText))
                {
                    _vm.ClearSearchDocument();
                    ReplaceResults(new List<ContentSearchResult>());
                    _vm.ImageViewerViewModel.UpdateZoneSelectionZones();
                }
            }
        }

        internal void ShowContentSearchResult(ContentSearchResult? contentSearchResult)
        {
            // Results whose document index is out of range for the view model's documents are
            // ignored.
            if (contentSearchResult == null || contentSearchResult.DocIndex < 0 || contentSearchResult.DocIndex >= _vm.Documents.Count)
                return;

            _vm.LogDebug("Show content search results");

            _vm.CurrentDocument = _vm.Documents[contentSearchResult.DocIndex];
            _vm.ImageViewerViewModel.PageIndex = contentSearchResult.PageIndex;
            _vm.StateHasChanged!(ViewRegions.Documents);
            _vm.ImageViewerViewModel.UpdateZoneSelectionZones();
        }

        /// <summary>
        /// Created lazily, so Results is never null; after DisposeResults the next read yields a
        /// fresh empty list.
        /// </summary>
        internal List<ContentSearchResult> Results { get => _contentSearchResults ??= new(); }

        internal ContentSearchResult? SelectedResult
        {
            get => _selectedSearchResult;
            set
            {
                if (value == _selectedSearchResult)
                    return;

                // A value not found in the current Results is ignored, so the selection is always
                // taken from the live list.
                if (value != null && !Results.Contains(value))
                    return;

                // SelectedResultList mirrors the selection and holds at most one item.
                SelectedResultList.Clear();
                _selectedSearchResult = value;

                if (value != null)
                {
                    SelectedResultList.Add(value);
                    ShowContentSearchResult(value);
                }
            }
        }

        /// <summary>
        /// Same bookkeeping as SelectedResult, but with no membership check and no viewer
        /// navigation; ReplaceResults uses it so clearing results does not move the viewer.
        /// </summary>
        internal ContentSearchResult? SelectedResultNoRefresh
        {
            set
            {
                if (value != _selectedSearchResult)
                {
                    SelectedResultList.Clear();
                    _selectedSearchResult = value;

                    if (value != null)
                        SelectedResultList.Add(value);
                }
            }
        }

        internal List<ContentSearchResult> SelectedResultList { get => _selectedSearchResultList ??= new(); }

        /// <summary>
        /// One-based position for display, with 0 when nothing is selected; if the third result is
        /// selected, IndexOf gives 2 and this returns 3.
        /// </summary>
        internal int IndexViewer
        {
            get
            {
                if (SelectedResult != null)
                    return Results.IndexOf(SelectedResult) + 1;
                else
                    return 0;
            }
        }

        internal int Count => Results.Count;

        internal bool ResultVisibility => Results.Any() && _vm.IsActionsMenuExpanded;

        /// <summary>
        /// Also clears the selection without moving the viewer.
        /// </summary>
        internal void ReplaceResults(List<ContentSearchResult> results)
        {
            // The selection is cleared first so it never points into the discarded list; the old
            // results are disposed here.
            SelectedResultNoRefresh = null;
            // Passing the list that is already installed skips disposal, so the live items are not
            // destroyed.
            if (!ReferenceEquals(_contentSearchResults, results))
                _contentSearchResults?.ForEach(p => p.Dispose());
            // A null argument is stored as an empty list.
            _contentSearchResults = results ?? new();
        }

        internal bool Visibility
        {
            get => _contentSearchVisibility;
            set
            {
                _contentSearchVisibility = value;
                // If the text was not empty, the SearchText setter clears the results; if it was
                // already empty, that setter returns early and the results are kept.
                SearchText = "";
                _vm.ImageViewerViewModel.UpdateZoneSelectionZones();
                _vm.StateHasChanged!(ViewRegions.Actions);
            }
        }

        /// <summary>
        /// Stores the flag only: the text is kept and nothing is refreshed.
        /// </summary>
        internal bool VisibilityNoRefresh
        {
            set => _contentSearchVisibility = value;
        }

        internal void SelectPrevSearchResult()
        {
            // With no selection, IndexOf returns -1, so nothing moves here, and the logged index
            // is -2.
            int index = Results.IndexOf(SelectedResult!);

            if (index > 0)
                SelectedResult = Results[index - 1];

            _vm.LogDebug($"SelectPrevSearchResult {index - 1} {SelectedResult?.Document?.DocumentId}");
            // Raised even when the selection did not change.
            _vm.StateHasChanged?.Invoke(ViewRegions.ActiveSearchResultIntoView);
        }

        internal void SelectNextSearchResult()
        {
            // With no selection, the index is -1, so with 3 results this selects Results[0].
            int index = Results.IndexOf(SelectedResult!);

            if (index < Results.Count - 1)
                SelectedResult = Results[index + 1];

            _vm.LogDebug($"SelectNextSearchResult {index + 1} {SelectedResult?.Document?.DocumentId}");
            _vm.StateHasChanged?.Invoke(ViewRegions.ActiveSearchResultIntoView);
        }

        internal void ClearSearchContent()
        {
            SearchText = "";
            _vm.StateHasChanged!(ViewRegions.Actions);
        }

        internal async Task<bool> SearchContent()
        {
            ContentSearchRun? run = null;
            ContentSearchResponse? response = null;
            var resultsApplied = false;
            var spinnerShown = false;
            // Captured once, so edits made during the awaits do not change what this run searches;
            // such edits cancel this run through the setter.
            var searchText = SearchText;

            try
            {
                if (!CanContentSearch)
                    return false;

                CanContentSearch = false;
                // Starting a run cancels the previous run's token and makes this run the latest.
                run = _contentSearchRunCoordinator.BeginRun();

                // Runs never overlap. The call returns false if a newer run began while this one
                // waited, and throws OperationCanceledException if this run is cancelled while
                // waiting.
                if (!await _contentSearchRunCoordinator.WaitForTurnAsync(run))
                    return false;

                // Old hits are dropped before the search so they are not shown beside the new
                // text.
                ReplaceResults(new List<ContentSearchResult>());

                if (String.IsNullOrWhiteSpace(searchText))
                {
                    _vm.ImageViewerViewModel.UpdateZoneSelectionZones();
                    return false;
                }

                _vm.LogInformation("Start SearchContent " + searchText);
                _vm.SpinnerService!.Show(_vm.GetTranslation("Message_Spinner_Process_ContentSearch"), 500);
                spinnerShown = true;

                // The spinner text changes only while this run is still the latest, so a
                // superseded run cannot overwrite the text of a newer one.
                var progress = new Progress<int>(documentIndex =>
                {
                    if (_contentSearchRunCoordinator.IsCurrent(run))
                        _vm.SpinnerService?.Update(String.Format(_vm.GetTranslation("Message_Spinner_Searching_Doc"), documentIndex));
                });

                response = await _contentSearchService.SearchAsync(
                    new ContentSearchRequest(
                        searchText,
                        _vm.DocProcess.CurrentExportDocumentsZoneSelection),
                    progress,
                    run.CancellationToken);

                // A run superseded during the search leaves resultsApplied false, so the finally
                // block disposes its results.
                if (!_contentSearchRunCoordinator.IsCurrent(run))
                    return false;

                // From here the coordinator owns these results.
                ReplaceResults(response.Results);
                resultsApplied = true;
                SelectNearestContentSearchResult(response.Results);
                _vm.ImageViewerViewModel.UpdateZoneSelectionZones();
                // Message arguments are the search text, the number of matched alternatives and
                // the number of result pages.
                _vm.SendMessage("Message_SearchContent_Result", new[] {
                    searchText,
                    response.AlternativesCount.ToString(),
                    response.UniquePagesCount.ToString()}, "");

                _vm.LogDebug("End SearchContent");
                return true;
            }
            catch (OperationCanceledException)
            {
                _vm.LogDebug("Cancelled SearchContent " + searchText);
                return false;
            }
            catch (Exception ex)
            {
                _vm.LogError(ex, "Error searching '" + searchText + "' in content");
                _vm.SendError("Message_Error_SearchContent", null, "");
                return false;
            }
            finally
            {
                // Results never passed to ReplaceResults are still owned here and must be
                // disposed; applied ones stay alive until they are replaced or DisposeResults.
                if (!resultsApplied)
                    response?.DisposeResults();

                if (spinnerShown)
                    _vm.SpinnerService?.Hide();

                // Called for every run that began, whatever the outcome, so its token source is
                // disposed and the queue slot it held is released.
                if (run != null)
                    _contentSearchRunCoordinator.EndRun(run);
            }
        }

        internal void CancelActiveRun()
        {
            _contentSearchRunCoordinator.CancelActiveRun();
        }

        /// <summary>
        /// Repeated calls do nothing; results are not disposed here, which DisposeResults does.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;
            _contentSearchRunCoordinator.CancelActiveRun();
            _contentSearchRunCoordinator.Dispose();
            GC.SuppressFinalize(this);
        }


        /// <summary>
        /// Sets only the backing field: no cancel, no timestamp, no clearing of results and no
        /// arming of a search.
        /// </summary>
        internal void ResetSearchTextSilently()
        {
            _contentSearchText = "";
        }

        internal void DisposeResults()
        {
            Results?.ForEach(p => p.Dispose());
            Results?.Clear();
            _contentSearchResults = null;
        }

        /// <summary>
        /// Selects the first result, in list order, that lies at or after the current page of the
        /// current document. With the viewer on document 2, page 3, and results (1,0), (2,1),
        /// (2,4), (3,0), it selects (2,4); on page 5 it selects (3,0). If no result lies ahead,
        /// nothing is selected.
        /// </summary>
        private void SelectNearestContentSearchResult(List<ContentSearchResult> results)
        {
            if (!results.Any())
                return;

            // If there is no current document this is -1, so the first result is selected.
            var docIndexFromCurrentView = _vm.Documents.IndexOf(_vm.CurrentDocument!);

            foreach (var contentSearchResult in results)
            {
                if (contentSearchResult.DocIndex == docIndexFromCurrentView)
                {
                    if (contentSearchResult.PageIndex < _vm.ImageViewerViewModel.PageIndex)
                        continue;

                    SelectedResult = contentSearchResult;
                    break;
                }
                else if (contentSearchResult.DocIndex > docIndexFromCurrentView)
                {
                    SelectedResult = contentSearchResult;
                    break;
                }
            }
        }
    }
}
