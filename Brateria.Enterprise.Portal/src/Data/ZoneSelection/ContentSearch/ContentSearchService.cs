/*
 * Searches the existing OCR text of a list of documents for a fixed phrase on a thread-pool task
 * and groups the hits into one result per page. A single locator is set up once and reused for
 * each document in turn. For each document not in the error state, the search reports progress,
 * loads OCR results from export files when the first medium has none, runs the locator and then
 * unloads whatever it loaded. Cancellation is checked between documents, between media and between
 * hits, and it surfaces as OperationCanceledException.
 */
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Brateria.Enterprise.Portal.Data.ZoneSelection.ContentSearch
{
    internal sealed class ContentSearchService
    {
        public Task<ContentSearchResponse> SearchAsync(
            ContentSearchRequest request,
            IProgress<int>? documentProgress,
            CancellationToken cancellationToken)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            // Passing the token to Task.Run also cancels the task if the token is already
            // cancelled before the work starts.
            return Task.Run(() => Search(request, documentProgress, cancellationToken), cancellationToken);
        }

        private static ContentSearchResponse Search(
            ContentSearchRequest request,
            IProgress<int>? documentProgress,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var locator = new FormatLocator
            {
                UseFirstAvailableOcrResult = true,
                LocatorOcrType = LocatorOcrTypes.ExistingTextOnly
            };
            // Replaces the first pattern slot, so the locator is expected to provide at least one.
            // The settings ask for a fixed, whole-word, case-ignoring match of the lower-cased
            // text, with the listed punctuation marked as ignored and spaces kept.
            locator.Patterns[0] = new Pattern(true)
            {
                SearchPattern = request.SearchText.ToLower(),
                IgnoreCase = true,
                IgnoreChars = ".,;:!?",
                IsFixedText = true,
                WholeWord = true,
                IgnoreSpaces = false
            };

            var contentSearchResults = new List<ContentSearchResult>();
            var uniquePagesCount = 0;
            var alternativesCount = 0;
            // Counted from 1 for progress messages; results receive documentIndex - 1, so the
            // third document reports 3 and its results carry DocIndex 2.
            var documentIndex = 0;

            foreach (var workflowDocument in request.Documents)
            {
                cancellationToken.ThrowIfCancellationRequested();
                documentIndex++;
                SearchDocument(
                    locator,
                    workflowDocument,
                    documentIndex,
                    documentProgress,
                    contentSearchResults,
                    ref uniquePagesCount,
                    ref alternativesCount,
                    cancellationToken);
            }

            return new ContentSearchResponse(contentSearchResults, alternativesCount, uniquePagesCount);
        }

        private static void SearchDocument(
            FormatLocator locator,
            WorkflowDocument workflowDocument,
            int documentIndex,
            IProgress<int>? documentProgress,
            List<ContentSearchResult> contentSearchResults,
            ref int uniquePagesCount,
            ref int alternativesCount,
            CancellationToken cancellationToken)
        {
            var results = new List<IAlternative>();
            var ocrResultsLoaded = false;

            try
            {
                // Documents in the error state report no progress and add no results, but they
                // still advance the document index.
                if (workflowDocument.DocumentState.State != DocumentState.DocumentStates.Error)
                {
                    documentProgress?.Report(documentIndex);

                    // OCR is loaded only when the first medium has no results. It is then read for
                    // every medium that has an export file.
                    if (workflowDocument.Media.Any()
                        && (workflowDocument.Media[0].OcrResults == null || !workflowDocument.Media[0].OcrResults!.Any()))
                    {
                        // Set before loading so the finally block unloads what was read, even if a
                        // later file fails or the run is cancelled.
                        ocrResultsLoaded = true;

                        foreach (var medium in workflowDocument.Media.Where(p => !String.IsNullOrWhiteSpace(p.OcrResultsExportFile)))
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            medium.OcrResults = Crypto.DeserializeOcrResults(medium.OcrResultsExportFile!);
                        }
                    }

                    cancellationToken.ThrowIfCancellationRequested();
                    // Runs the locator on a single-document list, and a null return is treated as
                    // no hits.
                    results = locator.Execute(
                        null,
                        new List<WorkflowDocument> { workflowDocument },
                        0,
                        new Progress<ProgressMessage>(),
                        cancellationToken,
                        false,
                        ".*",
                        null,
                        false) ?? new List<IAlternative>();
                }

                AddSearchResults(
                    contentSearchResults,
                    workflowDocument,
                    documentIndex - 1,
                    results,
                    ref uniquePagesCount,
                    ref alternativesCount,
                    cancellationToken);
            }
            finally
            {
                // Loaded OCR data is kept only for this search. Only media with an export file are
                // cleared, and media whose results were already present are left untouched.
                if (ocrResultsLoaded)
                {
                    foreach (var medium in workflowDocument.Media.Where(p => !String.IsNullOrWhiteSpace(p.OcrResultsExportFile)))
                    {
                        medium.OcrResults?.Clear();
                        medium.OcrResults = null;
                    }
                }
            }
        }

        /// <summary>
        /// Starts a new result whenever a hit's page index is greater than the last one; hits on
        /// the same or a lower page join the current result. Hits on pages 0, 0, 2, 1 give a result
        /// for page 0 with 2 alternatives and a result for page 2 with 2 alternatives, adding 2
        /// pages and 4 alternatives to the counts.
        /// </summary>
        private static void AddSearchResults(
            List<ContentSearchResult> contentSearchResults,
            WorkflowDocument workflowDocument,
            int documentIndex,
            List<IAlternative> results,
            ref int uniquePagesCount,
            ref int alternativesCount,
            CancellationToken cancellationToken)
        {
            var lastPageIndex = -1;
            ContentSearchResult? lastContentSearchResult = null;

            foreach (var searchContent in results)
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (searchContent.PageIndex > lastPageIndex || lastContentSearchResult == null)
                {
                    uniquePagesCount++;
                    alternativesCount++;
                    lastPageIndex = searchContent.PageIndex;

                    lastContentSearchResult = new ContentSearchResult(documentIndex, lastPageIndex)
                    {
                        Document = workflowDocument
                    };
                    lastContentSearchResult.Alternatives.Add(searchContent as Alternative);
                    contentSearchResults.Add(lastContentSearchResult);
                    continue;
                }

                alternativesCount++;
                lastContentSearchResult.Alternatives.Add(searchContent as Alternative);
            }
        }
    }
}
