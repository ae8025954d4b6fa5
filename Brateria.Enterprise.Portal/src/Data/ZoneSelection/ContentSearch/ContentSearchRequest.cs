/*
 * Input for one search: the text and a copy of the document list, taken when the request is built.
 * A null document sequence becomes an empty list.
 */
using Brateria.Enterprise.Common.Structures;
using System.Collections.Generic;
using System.Linq;

namespace Brateria.Enterprise.Portal.Data.ZoneSelection.ContentSearch
{
    internal sealed class ContentSearchRequest
    {
        public ContentSearchRequest(string searchText, IEnumerable<WorkflowDocument>? documents)
        {
            SearchText = searchText;
            Documents = documents?.ToList() ?? new();
        }

        public string SearchText { get; }

        public IReadOnlyList<WorkflowDocument> Documents { get; }
    }
}
