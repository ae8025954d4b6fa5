/*
 * Reads image metadata with MetadataExtractor. When any tag exists outside the listed JPEG
 * structure directories, it calls ExifToolHelper to write a copy without EXIF and XMP data to
 * outputPath.
 */
using MetadataExtractor;
using Brateria.Enterprise.Activities.MetadataCleaning.Helpers;
using Brateria.Enterprise.Activities.MetadataCleaning.Settings;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Activities.MetadataCleaning.MetadataCleaners;

internal class ImageMetadataCleaner
{
    public int Clean(string fileName, string outputPath, MetadataCleaningSettings settings, List<string> removalPatterns, List<string> exclusionPatterns)
    {
        var metadata = new DocumentMetadata();
        var pdfImageProperties = new PdfImageMetadata();

        IReadOnlyList<global::MetadataExtractor.Directory> directories = ImageMetadataReader.ReadMetadata(fileName);

        var directoriesToIgnore = new List<string>
        {
            "JFIF",
            "HUFFMAN",
            "JPEG",
            "FILE TYPE",
            "ADOBE JPEG"
        };

        var removeMetadata = false;

        foreach (global::MetadataExtractor.Directory directory in directories)
        {
            // Directory names are upper-cased before the comparison, so "Jpeg" or "File Type" are
            // skipped, while a directory such as Exif IFD0 counts.
            if (directoriesToIgnore.Contains(directory.Name.ToUpper())) continue;

            var tags = directory.Tags;

            foreach (Tag tag in tags)
            {
                pdfImageProperties.MetadataProperties.Add(new MetadataProperty
                {
                    Directory = directory.Name,
                    Name = tag.Name,
                    Value = tag.Description
                });

                if (tag.Name.Contains("author", StringComparison.OrdinalIgnoreCase)) metadata.Author.Add(tag.Description!);
                if (tag.Name.Contains("creator", StringComparison.OrdinalIgnoreCase)) metadata.Author.Add(tag.Description!);
                if (tag.Name.Contains("artist", StringComparison.OrdinalIgnoreCase)) metadata.Author.Add(tag.Description!);

                // A single tag in any non-ignored directory is enough to trigger stripping.
                removeMetadata = true;
            }
        }

        // Remove metadata from image with exiftool if there is any to remove
        if (removeMetadata)
        {
            // When no such tag exists, ExifTool is not run and nothing is written to outputPath; a
            // non-zero ExifTool exit throws.
            ExifToolHelper.StripAllMetadata(fileName, outputPath);
        }

        // Reports 1 whether or not anything was stripped.
        return 1;
    }
}
