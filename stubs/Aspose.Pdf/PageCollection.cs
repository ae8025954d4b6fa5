// Stand-in for Aspose.Pdf: PageCollection, the 1-based pages of a Document, kept by PDFsharp.
using System.Collections;

namespace Aspose.Pdf
{
    public sealed class PageCollection : IEnumerable<Page>
    {
        private readonly Document _owner;

        internal PageCollection(Document owner)
        {
            _owner = owner;
        }

        public int Count => _owner.Sharp.PageCount;

        /// <summary>Pages are numbered from 1, as in Aspose.</summary>
        public Page this[int index]
        {
            get
            {
                if (index < 1 || index > Count)
                {
                    throw new IndexOutOfRangeException($"Page number {index} is out of range 1..{Count}.");
                }
                return _owner.PageFor(_owner.Sharp.Pages[index - 1]);
            }
        }

        /// <summary>Adds a copy of the page (of this or another document) at the end.</summary>
        public Page Add(Page page)
        {
            return Insert(Count + 1, page);
        }

        /// <summary>Adds copies of all pages of the collection at the end.</summary>
        public void Add(PageCollection pages)
        {
            var source = pages._owner.GetImportSource();
            for (var i = 0; i < source.PageCount; i++)
            {
                _owner.Sharp.AddPage(source.Pages[i]);
            }
            _owner.Changed();
        }

        /// <summary>Adds a new empty page (A4, as Aspose does) at the end.</summary>
        public Page Add()
        {
            var added = _owner.Sharp.AddPage();
            added.Width = PdfSharp.Drawing.XUnit.FromPoint(_owner.PageInfo.Width);
            added.Height = PdfSharp.Drawing.XUnit.FromPoint(_owner.PageInfo.Height);
            _owner.Changed();
            return _owner.PageFor(added);
        }

        /// <summary>Inserts a new empty page (the size of its neighbour, else A4) as page number <paramref name="pageNumber"/>.</summary>
        public Page Insert(int pageNumber)
        {
            var inserted = _owner.Sharp.InsertPage(pageNumber - 1, new PdfSharp.Pdf.PdfPage(_owner.Sharp));
            var neighbour = Count > 1 ? _owner.Sharp.Pages[Math.Min(pageNumber, Count - 1)] : null;
            inserted.Width = neighbour?.Width ?? PdfSharp.Drawing.XUnit.FromPoint(595);
            inserted.Height = neighbour?.Height ?? PdfSharp.Drawing.XUnit.FromPoint(842);
            _owner.Changed();
            return _owner.PageFor(inserted);
        }

        /// <summary>Inserts a copy of the page so that it becomes page number <paramref name="pageNumber"/>.</summary>
        public Page Insert(int pageNumber, Page page)
        {
            var sourceIndex = page.Owner.Sharp.Pages.Cast<PdfSharp.Pdf.PdfPage>().ToList().IndexOf(page.Sharp);
            if (sourceIndex < 0)
            {
                throw new InvalidOperationException("The page no longer belongs to its document.");
            }
            var source = page.Owner.GetImportSource();
            var inserted = _owner.Sharp.InsertPage(pageNumber - 1, source.Pages[sourceIndex]);
            _owner.Changed();
            return _owner.PageFor(inserted);
        }

        /// <summary>Deletes page number <paramref name="pageNumber"/> (1-based).</summary>
        public void Delete(int pageNumber)
        {
            if (pageNumber < 1 || pageNumber > Count)
            {
                throw new IndexOutOfRangeException($"Page number {pageNumber} is out of range 1..{Count}.");
            }
            _owner.Sharp.Pages.RemoveAt(pageNumber - 1);
            _owner.Changed();
        }

        public void Accept(Text.TextAbsorber absorber)
        {
            absorber.Visit(_owner);
        }

        public void Accept(Text.TextFragmentAbsorber absorber)
        {
            absorber.Visit(_owner);
        }

        public IEnumerator<Page> GetEnumerator()
        {
            for (var i = 1; i <= Count; i++)
            {
                yield return this[i];
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
