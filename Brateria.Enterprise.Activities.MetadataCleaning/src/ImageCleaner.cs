using Aspose.Pdf;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Activities.MetadataCleaning;

/// <summary>
/// Re-encodes the images that the metadata inventory listed for a PDF (by page number and 1-based
/// image index) as JPEG without EXIF or XMP blocks, in place, and marks them replaced. Returns the
/// page count of the document; a file that is not a PDF is left alone and gives 0.
/// </summary>
internal static class ImageCleaner
{
    public static int RemoveMetadataFromImages(string fileName, List<PdfImageMetadata> images, string userFileName)
    {
        if (!Path.GetExtension(fileName).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }

        var tempFile = fileName + "." + Guid.NewGuid().ToString("N") + ".tmp";
        int pageCount;
        using (Document document = new Document(fileName))
        {
            pageCount = document.Pages.Count;
            foreach (var imageMetadata in images.Where(p => p.PageNumber >= 1 && p.PageNumber <= document.Pages.Count))
            {
                var pageImages = document.Pages[imageMetadata.PageNumber].Resources.Images;
                if (imageMetadata.ImageIndex < 1 || imageMetadata.ImageIndex > pageImages.Count)
                {
                    continue;
                }
                using (var ms = new MemoryStream())
                {
                    pageImages[imageMetadata.ImageIndex].Save(ms);
                    ms.Position = 0;
                    using (var rasterImage = Aspose.Imaging.Image.Load(ms))
                    {
                        MemoryStream newImageStream = new MemoryStream();
                        rasterImage.Save(newImageStream, new Aspose.Imaging.ImageOptions.JpegOptions() { ExifData = null, XmpData = null });
                        newImageStream.Seek(0, SeekOrigin.Begin);
                        pageImages.Replace(imageMetadata.ImageIndex, newImageStream);
                    }
                }
                imageMetadata.IsReplaced = true;
            }
            document.Save(tempFile);
        }
        File.Move(tempFile, fileName, overwrite: true);
        return pageCount;
    }
}
