/*
 * Builds a one-page separator sheet PDF from a template stored in a Separators folder next to the
 * assembly. A barcode PNG is first rendered into a memory stream, then decoded with SkiaSharp only
 * to read its pixel size so the stamp keeps its aspect ratio. The template's first page gets a
 * large document-type title, the barcode stamp at two heights, and the barcode text wrapped in
 * asterisks as a caption. The sheet is saved to the given file name. Qr, Pdf417, DataMatrix and
 * Codabar are rendered at their natural width and a taller height; other types get a fixed width
 * request.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Versioning;
using Aspose.BarCode.Generation;
using Aspose.Pdf;
using Aspose.Pdf.Text;
using SkiaSharp;
using Brateria.Enterprise.Activities.Annotations.Settings;

namespace Brateria.Enterprise.Activities.Annotations
{
    [SupportedOSPlatform("windows")]
    public class SeparatorSheetGenerator
    {
        /// <summary>
        /// Moving up the page (a larger YIndent is higher on a PDF page), the stamps are: caption
        /// at 330, barcode at 360, barcode at 430, and title at 570.
        /// </summary>
        public void GenerateSeparator(AnnotationBarcodeTypes barcodeType, string barcodeText, string doctype, string fileName)
        {
            int barcodeHeight = 40;
            float barcodeWidth = 150;

            //If a 2D barcode set the barcode to have a more square barcode
            switch (barcodeType)
            {
                case AnnotationBarcodeTypes.Qr:
                case AnnotationBarcodeTypes.Pdf417:
                case AnnotationBarcodeTypes.DataMatrix:
                case AnnotationBarcodeTypes.Codabar:
                    barcodeHeight = 65;
                    // A width of 0 tells GenerateBarcodeStream to save the barcode at its
                    // generated size instead of resizing it.
                    barcodeWidth = 0;
                    break;
            }

            using (var doc = new Document(Path.Combine(GetAssemblyDirectory(), "Separators", "brateria.pdf")))
            using (Stream ms = new MemoryStream())
            {
                GenerateBarcodeStream(ms, barcodeType, barcodeText, barcodeWidth, barcodeHeight);
                // The stream is rewound so its bytes can be decoded for the bitmap size and then
                // read from the start by the image stamp.
                ms.Position = 0;
                //Load just to get height and width
                using (SKBitmap bmp = SKBitmap.Decode(((MemoryStream)ms).ToArray()))
                {
                    ms.Position = 0;

                    //Add barcode to document
                    ImageStamp iStamp = null;
                    iStamp = new ImageStamp(ms);

                    float barcodeW = 0;
                    float barcodeH = 0;
                    barcodeH = barcodeHeight;
                    // This scales the width to keep the image's aspect ratio at the chosen height.
                    // A 300×120 pixel image at height 40 gives width 100.
                    barcodeW = ((barcodeH / (float)bmp.Height) * (float)bmp.Width);


                    var page = doc.Pages[1];

                    var text = new TextStamp(doctype);
                    text.Background = false;
                    text.Opacity = 1;
                    text.TextAlignment = Aspose.Pdf.HorizontalAlignment.Center;
                    text.HorizontalAlignment = Aspose.Pdf.HorizontalAlignment.Center;
                    text.YIndent = 570;
                    text.TextState.Font = FontRepository.FindFont("Segoe UI Light");
                    text.TextState.FontSize = 65;
                    text.TextState.ForegroundColor = Aspose.Pdf.Color.FromRgb(0, 0, 0);
                    page.AddStamp(text);

                    iStamp.HorizontalAlignment = Aspose.Pdf.HorizontalAlignment.Center;
                    iStamp.YIndent = 360;
                    iStamp.Height = barcodeH;
                    iStamp.Width = barcodeW;
                    iStamp.Opacity = 1;
                    page.AddStamp(iStamp);
                    // The same ImageStamp instance is added a second time after its YIndent is
                    // changed.
                    iStamp.YIndent = 430;
                    page.AddStamp(iStamp);

                    var textBottom = new TextStamp("*" + barcodeText + "*");
                    textBottom.Background = false;
                    textBottom.Opacity = 1;
                    textBottom.TextAlignment = Aspose.Pdf.HorizontalAlignment.Center;
                    textBottom.HorizontalAlignment = Aspose.Pdf.HorizontalAlignment.Center;
                    textBottom.YIndent = 330;
                    textBottom.TextState.Font = FontRepository.FindFont("Arial");
                    textBottom.TextState.FontSize = 15;
                    textBottom.TextState.ForegroundColor = Aspose.Pdf.Color.FromRgb(0, 0, 0);
                    page.AddStamp(textBottom);

                    doc.Save(fileName);
                }
            }
        }

        /// <summary>
        /// The code text and both captions are hidden, so the PNG contains only the symbol. The
        /// human-readable text is stamped separately by the caller.
        /// </summary>
        private void GenerateBarcodeStream(Stream ms, AnnotationBarcodeTypes barcodeType, string barcodeText, float width, float height)
        {
            //If a 2D barcode set the barcode to have a more square barcode
            switch (barcodeType)
            {
                case AnnotationBarcodeTypes.Qr:
                case AnnotationBarcodeTypes.Pdf417:
                case AnnotationBarcodeTypes.DataMatrix:
                case AnnotationBarcodeTypes.Codabar:
                    // This repeats the caller's rule, so these types keep their natural width even
                    // if a width is passed in.
                    width = 0;
                    break;
            }

            using (BarcodeGenerator gen = new BarcodeGenerator(BarcodeTypeConversionAspose(barcodeType), barcodeText))
            {
                gen.Parameters.RotationAngle = 0;
                gen.Parameters.Barcode.BarHeight.Millimeters = height;
                gen.Parameters.Barcode.CodeTextParameters.Location = CodeLocation.None;
                gen.Parameters.CaptionAbove.Text = "";
                gen.Parameters.CaptionAbove.Visible = false;
                gen.Parameters.CaptionBelow.Text = "";
                gen.Parameters.CaptionBelow.Visible = false;
                // The image is generated once only to read its height for the resize below.
                var im = gen.GenerateBarCodeImage();

                if (width == 0)
                {
                    gen.Save(ms, BarCodeImageFormat.Png);
                }
                else
                {
                    gen.Parameters.AutoSizeMode = AutoSizeMode.Nearest;
                    gen.Parameters.ImageHeight.Millimeters = im.Height;
                    // The requested width is scaled by the ratio of generated height to bar
                    // height. With width 150, height 40 and a generated height of 80, the request
                    // is 300.
                    gen.Parameters.ImageWidth.Millimeters = width * (im.Height / height);
                    gen.Save(ms, BarCodeImageFormat.Png);
                }
            }
        }

        /// <summary>
        /// Maps the settings enum to Aspose encode types. Any unmapped value throws, which stops
        /// separator generation.
        /// </summary>
        private SymbologyEncodeType BarcodeTypeConversionAspose(AnnotationBarcodeTypes barcodeType)
        {
            switch (barcodeType)
            {
                case AnnotationBarcodeTypes.Codabar:
                    return EncodeTypes.Codabar;
                case AnnotationBarcodeTypes.Code128:
                    return EncodeTypes.Code128;
                case AnnotationBarcodeTypes.Code39Extended:
                    return EncodeTypes.Code39FullASCII;
                case AnnotationBarcodeTypes.Code39Standard:
                    return EncodeTypes.Code39;
                case AnnotationBarcodeTypes.DataMatrix:
                    return EncodeTypes.DataMatrix;
                case AnnotationBarcodeTypes.Qr:
                    return EncodeTypes.QR;
                case AnnotationBarcodeTypes.Pdf417:
                    return EncodeTypes.Pdf417;
                case AnnotationBarcodeTypes.Ean13:
                    return EncodeTypes.EAN13;
                case AnnotationBarcodeTypes.Ean14:
                    return EncodeTypes.EAN14;
                case AnnotationBarcodeTypes.Ean8:
                    return EncodeTypes.EAN8;
                default:
                    throw new Exception("Invalid AnnotationBarcodeType");
            }
        }

        /// <summary>
        /// Going through Uri turns escaped characters back into a plain path. For example,
        /// "C:/My%20Apps/x.dll" becomes "C:/My Apps/x.dll", which gives the directory "C:\My Apps".
        /// </summary>
        public string GetAssemblyDirectory()
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly().Location;
            var uri = new UriBuilder(new Uri(assembly));
            var path = Uri.UnescapeDataString(uri.Path);
            return Path.GetDirectoryName(path);
        }
    }
}
