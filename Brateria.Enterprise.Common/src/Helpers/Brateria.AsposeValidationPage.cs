/*
 * Renders PDF pages into JPEG images with Aspose.Pdf and returns ValidationPage records that hold
 * the image path, the page index and, when made, the thumbnail path and size. The whole-file
 * ProcessPdf overloads open the document once and render every page in order. The single-page
 * public methods reopen the file read-only under a lock drawn from a fixed pool, so concurrent
 * renders of the same path run one at a time. Pixel sizes come from the rotation-aware crop box in
 * points, scaled to a given width, to a quality-based DPI, or to a capped 200 DPI color-low size.
 */
using Aspose.Pdf;
using Aspose.Pdf.Devices;
using System;
using System.Collections.Generic;
using Brateria.Enterprise.Common.Structures;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Brateria.Enterprise.Common.Helpers
{
    /// <summary>
    /// Instance this helper when you need to build validation support for
    /// a given file.
    /// </summary>
    public sealed class AsposeValidationPageCreator : IDisposable
    {
        private const Int32 JpegQuality = 90;
        /// <summary>
        /// Striped locks: PdfLock maps each path onto one of these 64 objects, so unrelated files
        /// whose hashes collide also wait on each other.
        /// </summary>
        private static readonly Object[] PdfLocks = Enumerable.Range(0, 64)
            .Select(_ => new Object())
            .ToArray( );

        /// <summary>
        /// Generate validation pages for each pdf page in the passed file. The output filename
        /// has the page number appended.
        /// </summary>
        /// <param name="inFile"></param>
        /// <param name="outFile"></param>
        /// <param name="targetWidthPx"></param>
        /// <param name="thumbnailWidthPx"></param>
        /// <returns></returns>
        public List<ValidationPage> ProcessPdf(String inFile, String outFile, int targetWidthPx = 1500, int thumbnailWidthPx = 90)
        {
            ValidateInput( inFile, outFile );
            // Both widths must be positive because they become image dimensions and divisors in
            // the aspect-ratio helpers.
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero( targetWidthPx, nameof( targetWidthPx ) );
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero( thumbnailWidthPx, nameof( thumbnailWidthPx ) );

            using (Document document = new Document( inFile ))
            {
                List< ValidationPage > results = new( capacity: document.Pages.Count );

                for (Int32 pageIndex = 0; pageIndex < document.Pages.Count; pageIndex++)
                {
                    // Aspose page collections are 1-based while pageIndex is 0-based, so page 0 is
                    // Pages[1].
                    Page page = document.Pages[ pageIndex + 1 ];

                    // Names are outFile plus the 0-based index, e.g. outFile "out/doc" gives
                    // "out/doc0.jpg" and "out/doc0_min.jpg" for the first page; outFile is used as
                    // a prefix, not as a folder.
                    results.Add( ProcessPage( page,
                        pageIndex,
                        outFile + pageIndex + ".jpg",
                        outFile + pageIndex + "_min.jpg",
                        targetWidthPx,
                        thumbnailWidthPx ) );
                }

                return results;
            }
        }

        /// <summary>
        /// Generate validation pages for each pdf page in the passed file, where the page width
        /// is rendered at the dpi of the passed quality. The output filename has the page number appended.
        /// </summary>
        /// <param name="inFile"></param>
        /// <param name="outFile"></param>
        /// <param name="quality"></param>
        /// <returns></returns>
        
        public List<ValidationPage> ProcessPdf(String inFile, String outFile, ValidationExportQuality quality )
        {
            ValidateInput( inFile, outFile );

            using (Document document = new Document( inFile ))
            {
                List<ValidationPage> results = new( capacity: document.Pages.Count );

                for (Int32 pageIndex = 0; pageIndex < document.Pages.Count; pageIndex++)
                {
                    Page page = document.Pages[ pageIndex + 1 ];

                    results.Add( ProcessPage( page,
                        pageIndex,
                        outFile + pageIndex + ".jpg",
                        outFile + pageIndex + "_min.jpg",
                        GetTargetWidthPx( page, quality ),
                        thumbnailWidthPx: JpegQuality ) );
                }

                return results;
            }
        }

        public ValidationPage ProcessPage( String inFile, Int32 pageIndex, String pageFileName, String thumbnailFileName, ValidationExportQuality quality )
        {
            // The lock is held for the whole open, render and close of the file, so two callers
            // cannot render the same path at once.
            lock (PdfLock( inFile ))
            {
                return RenderPage( inFile, pageIndex, pageFileName, thumbnailFileName, quality );
            }
        }

        private static ValidationPage RenderPage( String inFile, Int32 pageIndex, String pageFileName, String thumbnailFileName, ValidationExportQuality quality )
        {
            ValidateInput( inFile, pageFileName );

            // Each call reopens the file through its own read-only stream with FileShare.Read, so
            // other readers are not blocked and the document is disposed before the lock is
            // released.
            using (var fileStream = new FileStream( inFile, FileMode.Open, FileAccess.Read, FileShare.Read ))
            using (var document = new Document( fileStream ))
            {
                // pageIndex is 0-based, so the valid range is 0 to Count - 1; a PDF with three
                // pages rejects 3.
                if (pageIndex < 0 || pageIndex >= document.Pages.Count)
                    throw new ArgumentOutOfRangeException( nameof( pageIndex ), pageIndex, $"Page index must be between 0 and {document.Pages.Count - 1}." );

                Page page = document.Pages[ pageIndex + 1 ];

                return ProcessPage( page,
                    pageIndex,
                    pageFileName,
                    thumbnailFileName,
                    GetTargetWidthPx( page, quality ),
                    JpegQuality );
            }
        }

        private static Object PdfLock( String path )
        {
            // The path is made absolute and hashed without regard to case, so relative and
            // differently cased spellings of one file share a lock. The cast to uint keeps the
            // modulo non-negative, e.g. a hash of -7 becomes 4294967289, and 4294967289 % 64 = 57.
            int index = (int)((uint)StringComparer.OrdinalIgnoreCase.GetHashCode( Path.GetFullPath( path ) )
                % (uint)PdfLocks.Length);

            return PdfLocks[ index ];
        }

        public ValidationPage ProcessColorLowPage( String inFile, Int32 pageIndex, String pageFileName )
        {
            lock (PdfLock( inFile ))
            {
                return RenderColorLowPage( inFile, pageIndex, pageFileName );
            }
        }

        private static ValidationPage RenderColorLowPage( String inFile, Int32 pageIndex, String pageFileName )
        {
            ValidateInput( inFile, pageFileName );

            using (var fileStream = new FileStream( inFile, FileMode.Open, FileAccess.Read, FileShare.Read ))
            using (var document = new Document( fileStream ))
            {
                if (pageIndex < 0 || pageIndex >= document.Pages.Count)
                    throw new ArgumentOutOfRangeException( nameof( pageIndex ), pageIndex, $"PDF contains {document.Pages.Count} pages." );

                Page page = document.Pages[ pageIndex + 1 ];
                var (pageWidth, pageHeight) = GetRenderPageSize( page );

                // Converts points to pixels at 200 DPI: an A4 page of 595 x 842 pt gives 1653 x
                // 2339 px.
                int colorWidth = Math.Max( 1, (int)Math.Round( pageWidth / 72d * 200 ) );
                int colorHeight = Math.Max( 1, (int)Math.Round( pageHeight / 72d * 200 ) );
                (int targetWidth, int targetHeight) = ColorLowSize( colorWidth, colorHeight );

                // Color-low images are written at JPEG quality 75 instead of the class's 90, and
                // no thumbnail is made.
                RenderToJpeg( page, pageFileName, targetWidth, targetHeight, 75 );

                return new ValidationPage( pageFileName, pageIndex );
            }
        }

        /// <summary>
        /// Scale a 200 DPI color-low render until its long edge is 4500 pixels or
        /// less and its short edge is 2000 pixels or less.
        /// </summary>
        public static (Int32 Width, Int32 Height) ColorLowSize( Int32 width, Int32 height )
        {
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero( width, nameof( width ) );
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero( height, nameof( height ) );

            const Int32 TargetShortEdgePx = 1500;
            const Int32 MaximumLongEdgePx = 4500;
            const Int32 MaximumShortEdgePx = 2000;

            // Width over 4500 halves the image; width over 1500 scales it down to exactly 1500
            // wide; otherwise the scale stays 1.
            Double scale = 1;
            if (width > MaximumLongEdgePx)
                scale = .5;
            else if (width > TargetShortEdgePx)
                scale = (Double)TargetShortEdgePx / width;

            // Height over 4500 forces 0.5 regardless of the width's scale; height over 2000 takes
            // the smaller of the two scales. For 1653 x 2339: 1500/1653 = 0.907, then 2000/2339 =
            // 0.855 wins, giving 1413 x 2000.
            if (height > MaximumLongEdgePx)
                scale = .5;
            else if (height > MaximumShortEdgePx)
                scale = Math.Min( (Double)MaximumShortEdgePx / height, scale );

            return (Math.Max( 1, (Int32)Math.Round( width * scale ) ),
                Math.Max( 1, (Int32)Math.Round( height * scale ) ));
        }

        private static ValidationPage ProcessPage(
            Page page,
            Int32 pageIndex,
            String pageFileName,
            String? thumbnailFileName,
            Int32 targetWidthPx,
            Int32 thumbnailWidthPx )
        {
            var (pageWidth, pageHeight) = GetRenderPageSize( page );
            // Height keeps the page's aspect ratio: a 612 x 792 pt page at 1500 px wide becomes
            // 1500 x 1941.
            int targetHeightPx = ScaleHeight( pageWidth, pageHeight, targetWidthPx );

            RenderToJpeg( page, pageFileName, targetWidthPx, targetHeightPx, JpegQuality );

            ValidationPage validationPage = new ValidationPage( pageFileName, pageIndex );

            // A null or blank thumbnail name skips the thumbnail, leaving the record's thumbnail
            // fields unset.
            if (!String.IsNullOrWhiteSpace( thumbnailFileName ))
            {
                (int thumbnailWidthPx1, int targetHeightPx1) = GetThumbnailSize( pageWidth, pageHeight, thumbnailWidthPx );

                RenderToJpeg( page, thumbnailFileName, thumbnailWidthPx1, targetHeightPx1, JpegQuality );

                validationPage.Thumbnail = thumbnailFileName;
                validationPage.ThumbnailWidth = thumbnailWidthPx1;
                validationPage.ThumbnailHeight = targetHeightPx1;
            }

            return validationPage;
        }

        private static void RenderToJpeg(
            Page page,
            String outputJpegPath,
            Int32 widthPx,
            Int32 heightPx,
            Int32 jpegQuality = 90 )
        {
            EnsureOutputDirectory( outputJpegPath );

            // The explicit pixel size sets the output dimensions, and rendering uses the crop box
            // so the image matches the area measured by GetRenderPageSize.
            JpegDevice device = new JpegDevice( widthPx, heightPx, new Resolution( 72 ), jpegQuality )
            {
                CoordinateType = PageCoordinateType.CropBox,
                FormPresentationMode = FormPresentationMode.Production
            };

            device.Process( page, outputJpegPath );
        }

        private static Int32 GetTargetWidthPx( Page page, ValidationExportQuality quality )
        {
            Double pageWidthPt = GetRenderPageSize( page ).Width;

            Int32 dpi = quality switch
            {
                ValidationExportQuality.High => 300,
                ValidationExportQuality.Normal => 200,
                ValidationExportQuality.Low => 150,
                _ => throw new ArgumentOutOfRangeException( nameof( quality ), quality, "Unsupported validation export quality." )
            };

            // Points are 1/72 inch: a 595 pt wide page at Normal (200 DPI) gives round(1652.8) =
            // 1653 px.
            return Math.Max( 1, (Int32)Math.Round( pageWidthPt / 72d * dpi ) );
        }

        private static (Double Width, Double Height) GetRenderPageSize( Page page )
        {
            var cropBox = page.CropBox;
            double width = Math.Abs( cropBox.URX - cropBox.LLX );
            double height = Math.Abs( cropBox.URY - cropBox.LLY );

            // A crop box with zero width or height falls back to the page rectangle.
            if (width <= 0 || height <= 0)
            {
                width = page.Rect.Width;
                height = page.Rect.Height;
            }

            var rotation = page.Rotate;
            bool rotatedQuarter =
                rotation == Rotation.on90 ||
                rotation == Rotation.on270;

            // For pages turned 90 or 270 degrees, width and height swap so that sizes describe the
            // image as displayed.
            if (rotatedQuarter)
                (width, height) = (height, width);

            // Clamping to at least 1 point keeps the later divisions by width or height away from
            // zero.
            return (Math.Max( 1d, width ), Math.Max( 1d, height ));
        }

        private static Int32 ScaleHeight( Double pageWidth, Double pageHeight, Int32 targetWidthPx )
            => Math.Max( 1, (Int32)Math.Round( targetWidthPx * pageHeight / pageWidth ) );

        private static (Int32 Width, Int32 Height) GetThumbnailSize( Double pageWidth, Double pageHeight, Int32 maxDimension )
        {
            // Only strictly landscape pages are bounded by width; square pages take the portrait
            // branch, which gives max x max.
            if (pageWidth > pageHeight)
                return (maxDimension, ScaleHeight( pageWidth, pageHeight, maxDimension ));

            return (Math.Max( 1, (Int32)Math.Round( maxDimension * pageWidth / pageHeight ) ), maxDimension);
        }

        private static void ValidateInput(String inFile, String outFile)
        {
            // Checks run in order: blank input path, missing input file, then blank output name,
            // so a missing file is reported before a bad output name.
            ArgumentException.ThrowIfNullOrWhiteSpace( inFile, nameof( inFile ) );

            if (!File.Exists( inFile ))
                throw new FileNotFoundException( "PDF file not found", inFile );

            ArgumentException.ThrowIfNullOrWhiteSpace( outFile, nameof( outFile ) );
        }

        private static void EnsureOutputDirectory( String fileName )
        {
            // A bare file name has no directory part, so nothing is created and the file goes to
            // the current directory; CreateDirectory does nothing when the folder already exists.
            string? directory = Path.GetDirectoryName( fileName );
            if (!String.IsNullOrWhiteSpace( directory ))
                Directory.CreateDirectory( directory );
        }

        /// <summary>
        /// The class keeps only static state, so there is nothing to release; the method exists so
        /// that instances can be used in using blocks.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
