/*
 * Represents one page of a medium under a tree document node, giving it a one-based name and a
 * thumbnail loaded once as a data URI. The thumbnail is looked up next to the parent batch's
 * external object path, with a fallback folder, and its pixel size is captured on the same first
 * read. A string command dispatches to page actions, and disposal drops the medium, page and
 * parent references.
 */
using Brateria.Enterprise.Common.Structures;
using System;
using System.Collections.Generic;
using System.IO;

namespace Brateria.Enterprise.ValidationPreview.Data.Validation.StructureViewModels
{
    public class TreePageViewModel : TreeBaseViewModel, IDisposable
    {
        private string _pageBase64 = null;

        public Dictionary<Guid, OcrPage> StoredOcrPages { get; } = new Dictionary<Guid, OcrPage>();

        public TreePageViewModel(Medium medium, ValidationPage page, TreeDocumentViewModel parent)
        {
            Medium = medium;
            Page = page;
            Parent = parent;
        }

        internal TreeDocumentViewModel Parent { get; set; }

        public string Name
        {
            // One-based, so the page at index 0 of Medium.ValidationPages is named "1".
            get => (PageIndex + 1).ToString();
        }

        public bool IsSelected { get; set; }

        public string PdfPage { get; set; }

        public Medium Medium { get; set; }

        public ValidationPage Page { get; set; }

        public int PageIndex { get => Medium.ValidationPages.IndexOf(Page); }

        public int ImageWidth { get; set; }

        public int ImageHeight { get; set; }

        public string PageBase64
        {
            get
            {
                // Loaded once and then cached; ImageWidth and ImageHeight are only set by this
                // first read, so they stay 0 until PageBase64 is read.
                if (string.IsNullOrWhiteSpace(_pageBase64))
                {
                    var fn = Path.Combine(Path.GetDirectoryName(Parent.BaseParent.CurrentExternalObjectPath), Page.Thumbnail);
                    if (!File.Exists(Path.Combine(Path.GetDirectoryName(Parent.BaseParent.CurrentExternalObjectPath), Page.Thumbnail)))
                    {
                        // Used when the thumbnail is not beside the external object:
                        // wwwroot/images/temppages under the application base directory.
                        fn = Path.Combine(AppContext.BaseDirectory, "wwwroot", "images", "temppages", Page.Thumbnail);
                    }
                    using (var fst = File.OpenRead(fn))
                    using (SkiaSharp.SKCodec codec = SkiaSharp.SKCodec.Create(fst))
                    {
                        ImageWidth = codec.Info.Width;
                        ImageHeight = codec.Info.Height;
                    }
                    var getbytes = System.IO.File.ReadAllBytes(fn);
                    // The whole file is base64-encoded into a data URI labelled as JPEG.
                    _pageBase64 = $"data:image/jpg;base64," + Convert.ToBase64String(getbytes);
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

        private void ClearAlternativeZones(WorkflowDocument doc, int mediaIndex)
        {
            // Every alternative on the given media index, across all extraction results, loses its
            // Line; others are left as they are.
            foreach (Common.Interfaces.IExtractionResult ext in doc.ExtractionResults.Results)
            {
                foreach (Common.Interfaces.IAlternative alt in ext.Alternatives)
                {
                    if (alt.MediaIndex == mediaIndex)
                    {
                        alt.Line = null;
                    }
                }
            }
        }

        internal void RunContext(string param)
        {
            // Matching ignores case through ToUpper, and unknown commands do nothing.
            switch (param.ToUpper())
            {
                case "REMOVE":
                    RemovePage(false);
                    break;
                case "SPLITFIELDCOPY":
                    SplitDocument(false);
                    break;
                case "SPLITFIELDCLEAR":
                    SplitDocument(true);
                    break;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (isDisposed) { return; }
            if (disposing)
            {
                Medium = null;
                Page = null;
                Parent = null;
            }
            isDisposed = true;
        }
    }
}
