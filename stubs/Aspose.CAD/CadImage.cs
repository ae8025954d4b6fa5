// Stand-in for Aspose.CAD: loading a drawing (DWG/DXF) and saving it as PDF. No served package reads CAD drawings, so
// Save hands the file to LibreOffice headless (Draw imports DXF), else NotSupportedException naming the conversion.
// The rasterization options are kept but LibreOffice lays out the page itself.
namespace Aspose.CAD
{
    public struct Color
    {
        private Color(int argb)
        {
            Argb = argb;
        }

        public int Argb { get; }

        public static Color White => new Color(unchecked((int)0xFFFFFFFF));

        public static Color Black => new Color(unchecked((int)0xFF000000));
    }

    public enum TextRenderingHint
    {
        SystemDefault,
        SingleBitPerPixelGridFit,
        SingleBitPerPixel,
        AntiAliasGridFit,
        AntiAlias,
        ClearTypeGridFit
    }

    public enum SmoothingMode
    {
        Default,
        HighSpeed,
        HighQuality,
        None,
        AntiAlias
    }

    public enum InterpolationMode
    {
        Default,
        Low,
        High,
        Bilinear,
        Bicubic,
        NearestNeighbor,
        HighQualityBilinear,
        HighQualityBicubic
    }

    public class Image : IDisposable
    {
        protected Image(string fileName)
        {
            FileName = fileName;
        }

        internal string FileName { get; }

        public static Image Load(string filePath)
        {
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("Drawing not found", filePath);
            }
            // Any existing file loads as a CadImage here. Aspose.CAD picks the image class from
            // the file's format.
            return new Aspose.CAD.FileFormats.Cad.CadImage(filePath);
        }

        public void Save(string filePath, Aspose.CAD.ImageOptions.ImageOptionsBase options)
        {
            if (options is not Aspose.CAD.ImageOptions.PdfOptions)
            {
                throw new NotSupportedException("Aspose.CAD stand-in: saving a drawing with " + options?.GetType().Name + " is not supported; only PdfOptions.");
            }
            AsposeStandIn.OfficeFiles.Convert("Aspose.CAD", FileName, filePath, ".pdf");
        }

        public void Dispose()
        {
        }
    }
}

namespace Aspose.CAD.FileFormats.Cad
{
    public enum CadDrawTypeMode
    {
        UseDrawColor,
        UseObjectColor
    }

    public class CadImage : Image
    {
        internal CadImage(string fileName) : base(fileName)
        {
        }
    }
}

namespace Aspose.CAD.ImageOptions
{
    public abstract class ImageOptionsBase
    {
        public VectorRasterizationOptions VectorRasterizationOptions { get; set; }
    }

    public class PdfOptions : ImageOptionsBase
    {
    }

    public class GraphicsOptions
    {
        public TextRenderingHint TextRenderingHint { get; set; }
        public SmoothingMode SmoothingMode { get; set; }
        public InterpolationMode InterpolationMode { get; set; }
    }

    public class VectorRasterizationOptions
    {
        public float PageWidth { get; set; }
        public float PageHeight { get; set; }
        public Color BackgroundColor { get; set; }
        public GraphicsOptions GraphicsOptions { get; set; } = new GraphicsOptions();
    }

    public class CadRasterizationOptions : VectorRasterizationOptions
    {
        public bool AutomaticLayoutsScaling { get; set; }
        public bool NoScaling { get; set; }
        public Aspose.CAD.FileFormats.Cad.CadDrawTypeMode DrawType { get; set; }
    }
}
