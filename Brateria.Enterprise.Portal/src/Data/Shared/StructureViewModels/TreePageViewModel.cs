/*
 * Each page node in the document tree ties one ValidationPage of a Medium to its
 * TreeDocumentViewModel. It works out its displayed number from the page's position in the medium,
 * so the number follows reordering. It loads the page thumbnail on demand as a base64 data URI and
 * records the image size on the first load. RunContext maps context-menu command strings to page
 * operations.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using System;
using System.Collections.Generic;
using System.IO;

namespace Brateria.Enterprise.Portal.Data.Shared.StructureViewModels
{
    public class TreePageViewModel : TreeBaseViewModel, IDisposable
    {
        public TreePageViewModel(Medium medium, ValidationPage page, TreeDocumentViewModel parent)
        {
            Medium = medium;
            Page = page;
            Parent = parent;
        }

        internal TreeDocumentViewModel Parent { get; set; }

        public string Name
        {
            get
            {
                // One-based for display: the page at index 0 is shown as "1".
                return (PageIndex + 1).ToString();
            }
        }

        public bool IsSelected { get; set; }
        public string PdfPage { get; set; }
        public Medium Medium { get; set; }
        public ValidationPage Page { get; set; }

        /// <summary>
        /// Recomputed on every read from the page's position in the medium. It is -1 when the page
        /// is not in Medium.ValidationPages, so Name then shows "0".
        /// </summary>
        public int PageIndex { get => Medium.ValidationPages.IndexOf(Page); }

        public Dictionary<Guid, OcrPage> StoredOcrPages { get; } = new Dictionary<Guid, OcrPage>();

        public int ImageWidth { get; set; }
        public int ImageHeight { get; set; }

        private string CurrentPageImage
        {
            get
            {
                // The session working folder in the thumbnail path is replaced with the folder
                // three levels above CurrentExternalObjectPath. The match ignores case, and the
                // rest of the path keeps its case.
                string extractionLocation = Directory.GetParent(Parent.BaseParent.CurrentExternalObjectPath).Parent.Parent.FullName;

                return Page.Thumbnail.Replace(Parent.BaseParent.DocProcess.SessionWorkingFolder, extractionLocation, StringComparison.OrdinalIgnoreCase);
            }
        }

        private string _pageBase64;
        public string PageBase64
        {
            get
            {
                // The data URI is built once and cached. If the page has no thumbnail, null is
                // returned and nothing is cached, so a later read tries again.
                if (string.IsNullOrWhiteSpace(_pageBase64))
                {
                    if (string.IsNullOrWhiteSpace(Page.Thumbnail))
                    {
                        return null;
                    }

                    // ImageWidth and ImageHeight are only set here, so they stay 0 until
                    // PageBase64 has been read once.
                    using (FileStream fileStream = File.OpenRead(CurrentPageImage))
                    {
                        using (SkiaSharp.SKCodec decoder = SkiaSharp.SKCodec.Create(fileStream))
                        {
                            ImageWidth = decoder.Info.Width;
                            ImageHeight = decoder.Info.Height;
                        }
                    }

                    Byte[] bytes = File.ReadAllBytes(CurrentPageImage);
                    // The prefix always says image/jpg, whatever format the file is.
                    _pageBase64 = "data:image/jpg;base64," + Convert.ToBase64String(bytes);
                }

                return _pageBase64;
            }
        }

        private void RemovePage(bool isConfirmed)
        {
        }

        private void SplitDocument(bool clearFields)
        {
        }

        /// <summary>
        /// Clears the Line of every alternative in every extraction result that points at the given
        /// media index.
        /// </summary>
        private void ClearAlternativeZones(WorkflowDocument doc, int mediaIndex)
        {
            foreach (var results in doc.ExtractionResults.Results)
            {
                foreach (var alt in results.Alternatives)
                {
                    if (alt.MediaIndex == mediaIndex) alt.Line = null;
                }
            }
        }

        internal void RunContext(string param)
        {
            // Matching ignores case. Unrecognised commands do nothing, and a null param throws.
            // SPLITFIELDCOPY splits without clearing fields, and SPLITFIELDCLEAR clears them.
            switch (param.ToUpper())
            {
                case "REMOVE": RemovePage(false); break;
                case "SPLITFIELDCOPY": SplitDocument(false); break;
                case "SPLITFIELDCLEAR": SplitDocument(true); break;
            }
        }

        #region IDisposable

        protected override void Dispose(bool disposing)
        {
            if (isDisposed) return;

            if (disposing)
            {
                // Drops the references to the medium, the page and the parent document node.
                Medium = null;
                Page = null;
                Parent = null;
            }

            isDisposed = true;
        }

        #endregion IDisposable
    }
}
