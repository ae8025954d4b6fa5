/*
 * Output of one search: results grouped by page, with the counts of matched alternatives and of
 * result pages. A null result list becomes empty. The holder must call DisposeResults unless it
 * hands the results to an owner such as ReplaceResults.
 */
using Brateria.Enterprise.Common.Structures;
using System.Collections.Generic;

namespace Brateria.Enterprise.Portal.Data.ZoneSelection.ContentSearch
{
    internal sealed class ContentSearchResponse
    {
        public ContentSearchResponse(List<ContentSearchResult>? results, int alternativesCount, int uniquePagesCount)
        {
            Results = results ?? new();
            AlternativesCount = alternativesCount;
            UniquePagesCount = uniquePagesCount;
        }

        public List<ContentSearchResult> Results { get; }

        public int AlternativesCount { get; }

        public int UniquePagesCount { get; }

        public void DisposeResults()
        {
            Results.ForEach(result => result.Dispose());
        }
    }
}
