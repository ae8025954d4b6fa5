/*
 * Reads metadata from a standalone image file with MetadataExtractor into a new DocumentMetadata
 * that holds exactly one image entry. Tags from every directory except the container-level ones in
 * skipDirectories are copied as properties. Tags whose names contain author, creator or artist
 * also feed the Author list.
 */
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using MetadataExtractor.Formats.Gif;
using MetadataExtractor.Formats.Jpeg;
using MetadataExtractor.Formats.Png;
using Brateria.Enterprise.Activities.MetadataInventory.Settings;
using Brateria.Enterprise.Common.Structures;
using System;
using System.Collections.Generic;
using Directory = MetadataExtractor.Directory;

namespace Brateria.Enterprise.Activities.MetadataInventory.MetadataReaders
{
    internal class ImageMetadataReaderInt
    {

        public DocumentMetadata ExtractMetadata(string fileName, MetadataInventorySettings settings)
        {
            DocumentMetadata metadata = new DocumentMetadata();
            PdfImageMetadata imgMetadata = new PdfImageMetadata();
            // Reads by file name; exceptions for unreadable files propagate to the caller.
            var directories = ImageMetadataReader.ReadMetadata(fileName);

            List<string> skipDirectories = new List<string>() { "JFIF", "HUFFMAN", "JPEG", "FILE TYPE", "ADOBE JPEG" };

            // Process metadata
            foreach (var directory in directories)
            {
                if (skipDirectories.Contains(directory.Name.ToUpper())) continue;
                foreach (var tag in directory.Tags)
                {

                    imgMetadata.MetadataProperties.Add(new MetadataProperty
                    {
                        Directory = directory.Name,
                        Name = tag.Name,
                        Value = tag.Description
                    });

                    // Matching is by substring and ignores case, and nothing checks for repeats,
                    // so a tag name containing two of the three words adds its value twice.
                    if (tag.Name.Contains("author", StringComparison.OrdinalIgnoreCase))
                    {
                        metadata.Author.Add(tag.Description);
                    }
                    if (tag.Name.Contains("creator", StringComparison.OrdinalIgnoreCase))
                    {
                        metadata.Author.Add(tag.Description);
                    }
                    if (tag.Name.Contains("artist", StringComparison.OrdinalIgnoreCase))
                    {
                        metadata.Author.Add(tag.Description);
                    }

                }
            }

            // The single entry is added even when no tags were copied, so Images always gets
            // exactly one element from this method.
            metadata.Images.Add(imgMetadata);
            return metadata;
        }
    }
}
