/*
 * Describes one content search hit: a zero-based document and page index, the alternatives found
 * there, and optionally the workflow document they belong to. The Viewer properties and Occurences
 * turn these values into one-based and count strings for display. ColorClass marks pages whose
 * zone selection is confirmed. Dispose releases the document and the alternatives once.
 */
using Brateria.Enterprise.Common.Structures;
using Serilog;

namespace Brateria.Enterprise.Portal.Data.ZoneSelection
{
    public class ContentSearchResult : IDisposable
    {
        #region Props
        private bool _isDisposed;
        public int DocIndex { get; set; }
        public int PageIndex { get; set; }
        /// <summary>
        /// Zero-based indexes are shown one-based, so DocIndex 0 displays as "1".
        /// </summary>
        public string DocIndexViewer { get { return (DocIndex +1).ToString(); } }
        public string PageIndexViewer { get { return (PageIndex + 1).ToString(); } }
        /// <summary>
        /// Reports "0" once Alternatives has been set to null, for example after Dispose.
        /// </summary>
        public string? Occurences { get { return Alternatives?.Count.ToString() ?? "0"; } }
        public List<Alternative> Alternatives { get; set; }
        public WorkflowDocument? Document { get; set; }
        public string ColorClass
        {
            get
            {
                // Only the first medium's validation pages are checked. A null Document, empty
                // media or an out-of-range page index lands in the catch and yields no class.
                try
                {
                    if (Document.Media[0].ValidationPages[PageIndex].IsZoneSelectionConfirmed)
                    {
                        return " green";
                    }
                    return "";
                }
                catch (Exception)
                {
                    return "";
                }
            }
        }
        #endregion

        #region ctor
        public ContentSearchResult(int docIndex, int pageIndex)
        {
            DocIndex = docIndex;
            PageIndex = pageIndex;
            Alternatives = new List<Alternative>();
        }
        #endregion

        #region Dispose
        public void Dispose()
        {
            Log.Debug("Disposing ContentSearchResult");
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
            Log.Debug("Disposing ContentSearchResult {disposing}", disposing);
            if (_isDisposed)
            {
                return;
            }
            if (disposing)
            {
                Document = null;
                Alternatives?.Clear();
                Alternatives = null;
            }
            _isDisposed = true;
        }
        #endregion
    }
}
