// Stand-in for Telerik UI for WPF (RadPdfProcessing): fixed documents of pages with their images, written as PDF
// through PDFsharp, and the colours and gradients of their content.
using System.IO;
using System.Windows;
using System.Windows.Media;
using PdfSharp.Drawing;
using Telerik.Windows.Documents.Fixed.Model;

namespace Telerik.Windows.Documents.Fixed.Model
{
    public class RadFixedPage
    {
        public Size Size { get; set; } = new Size(595, 842);

        /// <summary>The images drawn on the page (FixedContentEditor.DrawImage), each at the top left.</summary>
        internal List<(byte[] Data, double Width, double Height)> Images { get; } = new List<(byte[], double, double)>();
    }

    public class RadFixedDocument
    {
        public List<RadFixedPage> Pages { get; } = new List<RadFixedPage>();
    }
}

namespace Telerik.Windows.Documents.Fixed.Model.Editing
{
    /// <summary>Draws content on a page.</summary>
    public class FixedContentEditor
    {
        private readonly RadFixedPage page;

        public FixedContentEditor(RadFixedPage page)
        {
            this.page = page;
        }

        /// <summary>Draws the image (PNG, JPEG or BMP) in the size given.</summary>
        public void DrawImage(Stream stream, double width, double height)
        {
            // The library's editor places an image at its current Position, but this stub has no
            // position, so every image lands at the page's top left.
            using var copy = new MemoryStream();
            stream.CopyTo(copy);
            this.page.Images.Add((copy.ToArray(), width, height));
        }
    }
}

namespace Telerik.Windows.Documents.Fixed.FormatProviders.Pdf
{
    public class PdfFormatProvider
    {
        /// <summary>Writes the document as PDF, a page of its size for each page, with the images drawn on it.</summary>
        public void Export(RadFixedDocument document, Stream output)
        {
            using var pdf = new PdfSharp.Pdf.PdfDocument();
            foreach (var page in document.Pages)
            {
                var pdfPage = pdf.AddPage();
                // Page sizes are treated as points here, while the library measures a
                // RadFixedPage's Size in device independent pixels of 1/96 inch, so the same Size
                // makes a smaller page in this stub.
                pdfPage.Width = XUnit.FromPoint(page.Size.Width);
                pdfPage.Height = XUnit.FromPoint(page.Size.Height);
                if (page.Images.Count > 0)
                {
                    using var graphics = XGraphics.FromPdfPage(pdfPage);
                    foreach (var (data, width, height) in page.Images)
                    {
                        using var image = XImage.FromStream(new MemoryStream(data));
                        graphics.DrawImage(image, 0, 0, width, height);
                    }
                }
            }

            pdf.Save(output, false);
        }
    }
}

namespace Telerik.Windows.Documents.Fixed.Model.ColorSpaces
{
    public abstract class ColorBase
    {
    }

    public class RgbColor : ColorBase
    {
        public RgbColor(byte a, byte r, byte g, byte b)
        {
            this.A = a;
            this.R = r;
            this.G = g;
            this.B = b;
        }

        public byte A { get; }

        public byte R { get; }

        public byte G { get; }

        public byte B { get; }
    }

    public static class RgbColors
    {
        public static RgbColor Black { get; } = new RgbColor(255, 0, 0, 0);
    }

    public class GradientStop
    {
        public GradientStop(ColorBase color, double offset)
        {
            this.Color = color;
            this.Offset = offset;
        }

        public ColorBase Color { get; }

        public double Offset { get; }
    }

    /// <summary>The placement of a gradient, changed in place by RotateAt and ScaleAt.</summary>
    public class MatrixPosition
    {
        private Matrix matrix = Matrix.Identity;

        public Matrix Matrix => this.matrix;

        public void RotateAt(double angle, double centerX, double centerY) => this.matrix.RotateAt(angle, centerX, centerY);

        public void ScaleAt(double scaleX, double scaleY, double centerX, double centerY) => this.matrix.ScaleAt(scaleX, scaleY, centerX, centerY);
    }

    public abstract class Gradient : ColorBase
    {
        public List<GradientStop> GradientStops { get; } = new List<GradientStop>();

        public MatrixPosition Position { get; } = new MatrixPosition();
    }

    public class LinearGradient : Gradient
    {
        public LinearGradient(Point startPoint, Point endPoint)
        {
            this.StartPoint = startPoint;
            this.EndPoint = endPoint;
        }

        public Point StartPoint { get; }

        public Point EndPoint { get; }
    }

    public class RadialGradient : Gradient
    {
        public RadialGradient(Point startPoint, Point endPoint, double startRadius, double endRadius)
        {
            this.StartPoint = startPoint;
            this.EndPoint = endPoint;
            this.StartRadius = startRadius;
            this.EndRadius = endRadius;
        }

        public Point StartPoint { get; }

        public Point EndPoint { get; }

        public double StartRadius { get; }

        public double EndRadius { get; }
    }
}
