// Stand-in for Aspose.Pdf: Page, one page of a Document (a PDFsharp page); its text comes from PdfPig.
using Aspose.Pdf.Annotations;

namespace Aspose.Pdf
{
    public sealed class Page : IDisposable
    {
        internal Document Owner { get; }
        internal PdfSharp.Pdf.PdfPage Sharp { get; set; }
        private Resources _resources;
        private PageInfo _pageInfo;
        private AnnotationCollection _annotations;

        internal Page(Document owner, PdfSharp.Pdf.PdfPage sharp)
        {
            Owner = owner;
            Sharp = sharp;
            Paragraphs = new Paragraphs(this);
        }

        /// <summary>Images and text fragments laid on the page when the document is written.</summary>
        public Paragraphs Paragraphs { get; }

        public AnnotationCollection Annotations => _annotations ??= new AnnotationCollection(this);

        /// <summary>The content streams of the page.</summary>
        public OperatorCollection Contents => new(Sharp.Contents.Elements.Count);

        /// <summary>
        /// Draws the annotations into the page content and removes them: one with an appearance stream through
        /// Annotation.Flatten, a square without one as its filled and outlined rectangle. Other annotations
        /// without an appearance would need a renderer to draw them.
        /// </summary>
        public void Flatten()
        {
            var annotations = Annotations.ToList();
            if (annotations.Any(a => a.Sharp.Elements.GetDictionary("/AP") == null && a is not SquareAnnotation))
            {
                throw new NotSupportedException("Aspose.Pdf stand-in: flattening annotations without an appearance (other than squares) is not supported.");
            }
            foreach (var annotation in annotations)
            {
                if (annotation.Sharp.Elements.GetDictionary("/AP") != null)
                {
                    annotation.Flatten();
                }
                else
                {
                    ((SquareAnnotation)annotation).DrawIntoPage();
                }
            }
        }

        /// <summary>The 1-based number of the page in its document.</summary>
        public int Number
        {
            get
            {
                for (var i = 0; i < Owner.Sharp.PageCount; i++)
                {
                    if (ReferenceEquals(Owner.Sharp.Pages[i], Sharp))
                    {
                        return i + 1;
                    }
                }
                return 0;
            }
        }

        internal int Index => Number - 1;

        public Rectangle Rect => MediaBox;

        public Rectangle MediaBox => Rectangle.From(Sharp.MediaBox);

        public Rectangle CropBox => Sharp.HasCropBox ? Rectangle.From(Sharp.CropBox) : MediaBox;

        /// <summary>The crop box; with considerRotation, a page turned by 90 or 270 degrees gives it with width and height swapped.</summary>
        public Rectangle GetPageRect(bool considerRotation)
        {
            var box = CropBox;
            return considerRotation && (Rotate == Rotation.on90 || Rotate == Rotation.on270) ? new Rectangle(box.LLY, box.LLX, box.URY, box.URX) : box;
        }

        public Rotation Rotate
        {
            get => (((Sharp.Rotate % 360) + 360) % 360) switch
            {
                90 => Rotation.on90,
                180 => Rotation.on180,
                270 => Rotation.on270,
                _ => Rotation.None
            };
            set
            {
                Sharp.Rotate = value switch
                {
                    Rotation.on90 => 90,
                    Rotation.on180 => 180,
                    Rotation.on270 => 270,
                    _ => 0
                };
                Owner.Changed();
            }
        }

        public Resources Resources => _resources ??= new Resources(this);

        public PageInfo PageInfo => _pageInfo ??= new PageInfo(this);

        public void AddStamp(Stamp stamp)
        {
            stamp.Put(this);
        }

        /// <summary>Runs a text absorber over this page.</summary>
        public void Accept(Text.TextAbsorber absorber)
        {
            absorber.Visit(this);
        }

        public void Accept(Text.TextFragmentAbsorber absorber)
        {
            absorber.Visit(this);
        }

        public void Accept(ImagePlacementAbsorber absorber)
        {
            absorber.Visit(this);
        }

        public void Dispose()
        {
        }
    }
}
