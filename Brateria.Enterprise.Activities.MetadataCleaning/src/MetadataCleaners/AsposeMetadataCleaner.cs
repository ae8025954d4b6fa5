/*
 * Strips identifying metadata from a PDF with Aspose.Pdf and saves the result to a new file. Clean
 * opens the document and first cleans the document-info dictionary and XMP metadata, either fully
 * or selectively by pattern. It then runs the enabled page-level steps: embedded attachments,
 * annotations, links and image EXIF/XMP. Resource optimization and the title override follow, and
 * the document is saved last. The title override runs after metadata cleaning, so its title wins
 * over the one written while cleaning. The log bag collects removed property keys, and the class
 * keeps no state of its own.
 */
using Aspose.Pdf;
using Aspose.Pdf.Annotations;
using Aspose.Pdf.Optimization;
using MetadataExtractor;
using Brateria.Enterprise.Activities.MetadataCleaning.Helpers;
using Brateria.Enterprise.Activities.MetadataCleaning.Settings;
using Brateria.Enterprise.Common.Structures;
using System.Collections.Concurrent;
using System.Runtime.Versioning;
using Annotation = Aspose.Pdf.Annotations.Annotation;
using Page = Aspose.Pdf.Page;

namespace Brateria.Enterprise.Activities.MetadataCleaning.MetadataCleaners
{
    /// <summary>
    /// Stateless: every method works only on the document, page and lists passed in, so one
    /// instance can be reused for several files.
    /// </summary>
    [SupportedOSPlatform("windows")]
    class AsposeMetadataCleaner
    {

        /// <summary>
        /// The first tuple element is always 0 on return; failures to open or save the PDF surface
        /// as exceptions instead. imagesToRemove selects how images are handled. If it is null,
        /// every image on every page is scanned for foreign metadata. If it is an empty list, the
        /// image step is skipped entirely. Otherwise only the listed page/index pairs are
        /// re-encoded.
        /// </summary>
        public (int cleaningSucceded, ConcurrentBag<string>, string outputFile) Clean(string inputPdfPath, string outputFile, string userFileName, bool isCleanPartial, MetadataCleaningSettings settings, List<string> removalPatterns,List<string> exclusionPatterns, List<PdfImageMetadata> imagesToRemove = null)
        {
            // Only the selective path receives this bag, so after a full clean it comes back
            // empty.
            var log = new ConcurrentBag<string>();
            using (var pdfDocument = new Document(inputPdfPath))
            {
                // The partial path keeps properties that the pattern rules leave unchanged. The
                // full path wipes everything except dates, title, language, format and the PDF/A
                // and PDF/UA identifiers.
                if (isCleanPartial)
                {
                    RemoveXmpMetadataPartial(pdfDocument, settings, removalPatterns, exclusionPatterns, log);
                }
                else
                {
                    RemoveXmpMetadata(pdfDocument);
                }

                if (settings.IsRemoveEmbeddedFiles)
                {
                    // Removes the document-level attachment collection; attachments shown as page
                    // annotations are handled separately in the page loop below.
                    pdfDocument.EmbeddedFiles.Delete();
                }

                // Skips the page loop when no page-level step is enabled. For example, with only
                // IsCleanExifOnImages set and an empty imagesToRemove, the last clause is false
                // and no page is visited.
                if (settings.IsRemoveEmbeddedFiles || settings.IsRemoveAnnotations || settings.IsDisableHyperlinks || (settings.IsCleanExifOnImages && (imagesToRemove == null || imagesToRemove.Count > 0)))
                {
                    // Aspose page collections are 1-based, so the loop runs from 1 to Count
                    // inclusive.
                    for (int pageNr = 1; pageNr <= pdfDocument.Pages.Count; pageNr++)
                    {
                        var page = pdfDocument.Pages[pageNr];

                        if (settings.IsRemoveEmbeddedFiles)
                        {
                            RemoveEmbeddedFiles(page);
                        }

                        if (settings.IsRemoveAnnotations)
                        {
                            // When links or attachments are also being removed, this call deletes
                            // them too, and the later steps simply find nothing left to remove.
                            RemoveAnnotations(page, settings.IsDisableHyperlinks, settings.IsRemoveEmbeddedFiles);
                        }

                        if (settings.IsDisableHyperlinks)
                        {
                            DisableHyperlinks(page);
                        }

                        if (settings.IsCleanExifOnImages)
                        {
                            // With an inventory, pages holding no listed image are skipped without
                            // touching their image resources.
                            if (imagesToRemove == null || imagesToRemove.Any(p => p.PageNumber == pageNr))
                            {
                                CleanImageMetadata(page, imagesToRemove);
                            }
                        }
                    }
                }

                if (settings.IsOptimizeResources)
                {
                    // On failure the document is repaired and optimized once more; a second
                    // failure is swallowed, so the file is still saved, just unoptimized.
                    try
                    {
                        pdfDocument.OptimizeResources(new OptimizationOptions() { RemoveUnusedObjects = true, RemoveUnusedStreams = true });
                    }
                    catch (Exception)
                    {
                        try
                        {
                            // Attempt to repair the document if optimization fails
                            pdfDocument.Repair();
                            pdfDocument.OptimizeResources(new OptimizationOptions() { RemoveUnusedObjects = true, RemoveUnusedStreams = true });
                        }
                        catch (Exception)
                        {
                            // Ignore if repair or optimization still fails
                        }
                    }
                }

                if (settings.IsOverrideDocumentTitle)
                {
                    // Writes userFileName into both the info dictionary and XMP dc:title,
                    // replacing whatever the cleaning steps left there.
                    SetDocumentTitle(pdfDocument, userFileName);
                }


                // Saving happens inside the using block, before the document is disposed.
                pdfDocument.Save(outputFile);
                return (0, log, outputFile);
            }
        }

        /// <summary>
        /// Sets the title in both places a reader may take it from, so the two cannot disagree. If
        /// the XMP write still fails after the namespace is registered, the exception propagates to
        /// Clean.
        /// </summary>
        private static void SetDocumentTitle(Document pdfDocument, string title)
        {
            pdfDocument.Info.Title = title;

            try
            {
                pdfDocument.Metadata["dc:title"] = title;
            }
            catch (Exception)
            {
                // Sometimes Aspose requests the namespace to be explicitly registered
                // Try to register the namespace and re-write the value
                pdfDocument.Metadata.RegisterNamespaceUri("dc", "http://purl.org/dc/elements/1.1/");
                pdfDocument.Metadata["dc:title"] = title;
            }
        }

        /// <summary>
        /// Each image gets one of three outcomes. With no inventory, it is scanned and re-encoded
        /// only if foreign metadata is found. With an inventory, a listed image is always
        /// re-encoded and flagged as replaced. An unlisted image is left alone.
        /// </summary>
        private void CleanImageMetadata(Page page, List<PdfImageMetadata>? imagesToRemove = null)
        {
            var images = page.Resources.Images;
            // Image resources are 1-based, and i is the same index that inventory entries store in
            // ImageIndex.
            for (int i = 1; i <= images.Count; i++)
            {
                var image = images[i];
                // Matches on both page number and image index; with a null list this is null.
                var imageMetadataToClean = imagesToRemove?.FirstOrDefault(p => p.PageNumber == page.Number && p.ImageIndex == i);
                PdfImageMetadata? imagesToCheck = imageMetadataToClean;
                bool isCleanExifData = false;
                if (imagesToRemove == null)
                {
                    // no full scan was performed. scan all images for exif data.
                    using (var ms = new MemoryStream())
                    {
                        try
                        {
                            // JPEG output is tried first, as the inventory reads images, so the
                            // kept JPEG directories below fit it. If that throws, the image is
                            // saved in its default format.
                            image.Save(ms, Aspose.Pdf.Drawing.ImageFormat.Jpeg);
                        }
                        catch
                        {
                            image.Save(ms);
                        }
                        // Rewinds the stream, because the reader needs it positioned at the start
                        // after the write.
                        ms.Seek(0, SeekOrigin.Begin);
                        // Reads every metadata directory that MetadataExtractor recognises in the
                        // encoded bytes.
                        var metadata = ImageMetadataReader.ReadMetadata(ms);
                        // Define the list of classes to check against
                        var typesToKeep = new List<string> { "JFIF", "HUFFMAN", "JPEG", "FILE TYPE", "ADOBE JPEG" };
                        // Check each directory against the list of classes. If no class matches, then there was exif data present
                        foreach (var directory in metadata)
                        {
                            // Ignore metadata directories the we always want to keep
                            if (!typesToKeep.Contains(directory.Name.ToUpper()))
                            {
                                // A single tag in any directory outside the kept set is enough.
                                // For example, a JPEG holding only JFIF and Huffman directories
                                // stays untouched, while one that also has an Exif IFD0 directory
                                // with tags is re-encoded. The break only leaves the tag loop, but
                                // the flag stays set for the rest of the scan.
                                foreach (var tag in directory.Tags)
                                {
                                    // try to detect foreign metadata / tags other than the global technical metadata tags
                                    isCleanExifData = true;
                                    break;
                                }
                            }
                        }
                    }
                }
                else if (imagesToCheck != null)
                {
                    isCleanExifData = true;
                    // Marks the caller's inventory entry, so the caller can see afterwards which
                    // listed images were actually replaced.
                    imagesToCheck.IsReplaced = true;
                }
                if (isCleanExifData)
                {
                    using (var ms = new MemoryStream())
                    {
                        image.Save(ms); // Aspose Pdf does not retain native image format
                        ms.Position = 0;
                        // Loads the saved bytes into Aspose.Imaging so they can be re-encoded with
                        // control over the embedded metadata blocks.
                        using (var rasterImage = Aspose.Imaging.Image.Load(ms))
                        {
                            MemoryStream newImageStream = new MemoryStream();
                            // Re-encodes as JPEG with ExifData and XmpData set to null, so neither
                            // block is written to the new stream.
                            rasterImage.Save(newImageStream, new Aspose.Imaging.ImageOptions.JpegOptions() { ExifData = null, XmpData = null });


                            // The stream is rewound before being handed over, so Replace reads the
                            // new JPEG from its first byte.
                            newImageStream.Seek(0, SeekOrigin.Begin);
                            // Replaces the image at the same index, so the image count and the
                            // remaining indices stay unchanged while the loop continues.
                            images.Replace(i, newImageStream);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Walks the annotations from the end toward 1, so deleting one does not shift the indices
        /// still to be visited. Link annotations survive unless links are being disabled, and file
        /// attachments survive unless embedded files are being removed. Every other annotation type
        /// is deleted. If Delete throws, Remove is tried, and a second failure is ignored so the
        /// page is still processed.
        /// </summary>
        private void RemoveAnnotations(Page page, bool isDisableHyperlinks, bool isRemoveEmbeddedFiles)
        {
            for (int i = page.Annotations.Count; i > 0; i--)
            {
                Annotation annotation = page.Annotations[i];

                // Check the type of the annotation before deletion
                bool mustDelete = true;
                if (annotation is LinkAnnotation)
                {
                    if (!isDisableHyperlinks) mustDelete = false;
                }
                else if (annotation is FileAttachmentAnnotation)
                {
                    if (!isRemoveEmbeddedFiles) mustDelete = false;
                }
                if (mustDelete)
                {
                    try { page.Annotations.Delete(annotation); }
                    catch (Exception)
                    {
                        try { page.Annotations.Remove(annotation); }
                        catch (Exception) { }
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same backward walk and Delete-then-Remove fallback as RemoveAnnotations, but
        /// touches only link annotations.
        /// </summary>
        private void DisableHyperlinks(Page page)
        {
            for (int i = page.Annotations.Count; i > 0; i--)
            {
                Annotation annotation = page.Annotations[i];

                // Check the type of the annotation before deletion
                if (annotation is LinkAnnotation)
                {
                    try
                    {
                        page.Annotations.Delete(annotation);
                    }
                    catch (Exception)
                    {
                        try { page.Annotations.Remove(annotation); }
                        catch (Exception) { }
                    }
                }
            }
        }

        /// <summary>
        /// Captures the XMP values to restore before anything is removed. Info and dc: properties
        /// are run through PropertyCleaner with the removal and exclusion patterns. Unlisted custom
        /// info keys are dropped when CleanAlways is set. XMP keys that match no keep entry are
        /// removed, and the captured identifiers and dates are then written back.
        /// </summary>
        private void RemoveXmpMetadataPartial(Document pdfDocument, MetadataCleaningSettings settings, List<string> removalPatterns,List<string> exclusionPatterns, ConcurrentBag<string> log)
        {
            var createDate = pdfDocument.Metadata["xmp:CreateDate"];
            var modifyDate = pdfDocument.Metadata["xmp:ModifyDate"];
            var dcTitle = pdfDocument.Metadata["dc:title"];
            var dcLanguage = pdfDocument.Metadata["dc:language"];
            var dcFormat = pdfDocument.Metadata["dc:format"];

            // If the info date throws and no XMP date exists either, the value stays 1900-01-01
            // 00:00:00.
            DateTime createDateValue = new DateTime(1900, 1, 1, 0, 0, 0);
            try
            {
                // The info-dictionary date is preferred; the XMP date is used only when reading it
                // throws.
                createDateValue = pdfDocument.Info.CreationDate;
            }
            catch (Exception)
            {
                if (createDate != null)
                {
                    createDateValue = createDate.ToDateTime();
                }
            }
            DateTime modifyDateValue = new DateTime(1900, 1, 1, 0, 0, 0);
            try
            {
                modifyDateValue = pdfDocument.Info.ModDate;
            }
            catch (Exception)
            {
                if (modifyDate != null)
                {
                    modifyDateValue = modifyDate.ToDateTime();
                }
            }

            // Clean standard Aspose.Pdf / PDF Document Info properties
            var value = PropertyCleaner.CleanProperty("Title", pdfDocument.Info.Title, settings.IsCleanTitle, removalPatterns,exclusionPatterns, log);
            // A changed result means PropertyCleaner altered the title, so the cleaned value is
            // stored.
            if (value != pdfDocument.Info.Title)
            {
                pdfDocument.Info.Title = value;
            }
            else
            {
                // If a cleaning has not been performed, always write the Title value from the XMP metadata into the document info dict to resolve property value mismatches
                pdfDocument.Info.Title = dcTitle?.ToString() ?? "";
            }
            // Dates are written back explicitly so both dictionaries carry the same resolved
            // value.
            pdfDocument.Info.CreationDate = createDateValue;
            pdfDocument.Info.ModDate = modifyDateValue;
            value = PropertyCleaner.CleanProperty("Author", pdfDocument.Info.Author, settings.IsCleanAuthor, removalPatterns,exclusionPatterns, log);
            // Each of these four info fields is written only when PropertyCleaner returns a value
            // different from the current one.
            if (value != pdfDocument.Info.Author)
                pdfDocument.Info.Author = value;
            value = PropertyCleaner.CleanProperty("Creator", pdfDocument.Info.Creator, settings.IsCleanCreator, removalPatterns,exclusionPatterns, log);
            if (value != pdfDocument.Info.Creator)
                pdfDocument.Info.Creator = value;
            value = PropertyCleaner.CleanProperty("Subject", pdfDocument.Info.Subject, settings.IsCleanSubject, removalPatterns,exclusionPatterns, log);
            if (value != pdfDocument.Info.Subject)
                pdfDocument.Info.Subject = value;
            value = PropertyCleaner.CleanProperty("Keywords", pdfDocument.Info.Keywords, settings.IsCleanKeywords, removalPatterns,exclusionPatterns, log);
            if (value != pdfDocument.Info.Keywords)
                pdfDocument.Info.Keywords = value;

            // Remove custom Properties (if any)
            var listInfoToKeep = new List<string>() { "Author", "Creator", "Subject", "Keywords", "Title", "CreationDate", "ModDate", "Producer", "Title", "Trapped", "PDFVersion", "SourceModified" };
            // Company is kept when IsCleanCompany holds its default value.
            if (settings.IsCleanCompany == default)
                listInfoToKeep.Add("Company");

            if (settings.IsCleanCustomProperties == CleaningConditions.CleanAlways)
            {
                // ToList snapshots the keys so the dictionary can be modified while looping.
                var IndexList = pdfDocument.Info.Keys.Where(key => !listInfoToKeep.Any(p => key.Equals(p, StringComparison.OrdinalIgnoreCase))).ToList();
                foreach (string key in IndexList)
                {
                    if (pdfDocument.Info[key] != null)
                    {
                        pdfDocument.Info.Remove(key);
                        // Each removed key name is logged so the caller can report what was
                        // stripped.
                        log.Add(key);
                    }
                }
            }

            // Restore properties of interest in XMP metadata and clean XMP metadata as required.
            var pdfaid_conformance = pdfDocument.Metadata["pdfaid:conformance"];     
            var pdfuaid_part = pdfDocument.Metadata["pdfuaid:part"];
            var pdfaid_part = pdfDocument.Metadata["pdfaid:part"];

            // Unlike the info list, these entries match by case-insensitive substring. For
            // example, "Date" keeps xmp:CreateDate, xmp:ModifyDate and any other key containing
            // "Date".
            var listToKeep = new List<string>() { "language", "dc:format", "Date", "ModifyDate", "pdfuaid:part", "pdfaid:part", "pdfaid:conformance", "DocumentID", "InstanceID", "OriginalDocumentID", "WebStatement", "Producer", "Trapped", "PDFVersion", "SourceModified", "Taal" };

            // The cleaned value is never written back here. A dc: field stays only when
            // PropertyCleaner returns it unchanged; otherwise it falls outside the keep list and
            // is removed below.
            value = PropertyCleaner.CleanProperty("dc:title", pdfDocument.Metadata["dc:title"]?.ToString(), settings.IsCleanTitle, removalPatterns,exclusionPatterns, log);
            if (value == pdfDocument.Metadata["dc:title"]?.ToString())
                listToKeep.Add("dc:title");
            value = PropertyCleaner.CleanProperty("dc:creator", pdfDocument.Metadata["dc:creator"]?.ToString(), settings.IsCleanCreator, removalPatterns,exclusionPatterns, log);
            if (value == pdfDocument.Metadata["dc:creator"]?.ToString())
                listToKeep.Add("dc:creator");
            value = PropertyCleaner.CleanProperty("dc:description", pdfDocument.Metadata["dc:description"]?.ToString(), settings.IsCleanDescription, removalPatterns,exclusionPatterns, log);
            if (value == pdfDocument.Metadata["dc:description"]?.ToString())
                listToKeep.Add("dc:description");
            value = PropertyCleaner.CleanProperty("dc:subject", pdfDocument.Metadata["dc:subject"]?.ToString(), settings.IsCleanSubject, removalPatterns,exclusionPatterns, log);
            if (value == pdfDocument.Metadata["dc:subject"]?.ToString())
                listToKeep.Add("dc:subject");

            // ToList snapshots the keys before entries are removed inside the loop.
            var mustRemove = pdfDocument.Metadata.Keys.Where(key => !listToKeep.Any(p => key.Contains(p, StringComparison.OrdinalIgnoreCase))).ToList();
            foreach (string key in mustRemove)
            {
                if (key.Contains("language", StringComparison.OrdinalIgnoreCase))
                {
                    listToKeep.Add(key);
                }
                else if (pdfDocument.Metadata[key] != null)
                {
                    pdfDocument.Metadata.Remove(key);
                    log.Add(key);
                }
            }

            // When no XMP date existed, the resolved DateTime is formatted with literal T and Z,
            // for example 1900-01-01T00:00:00Z.
            if (createDate != null) { pdfDocument.Metadata["xmp:CreateDate"] = createDate; } else { pdfDocument.Metadata["xmp:CreateDate"] = createDateValue.ToString("yyyy-MM-ddTHH:mm:ssZ"); }
            if (modifyDate != null) { pdfDocument.Metadata["xmp:ModifyDate"] = modifyDate; } else { pdfDocument.Metadata["xmp:ModifyDate"] = modifyDateValue.ToString("yyyy-MM-ddTHH:mm:ssZ"); }
            if (dcTitle != null)
            {
                // The captured original dc:title is written back whenever the title setting is not
                // CleanAlways, even if it was removed above.
                if (settings.IsCleanTitle != CleaningConditions.CleanAlways)
                    pdfDocument.Metadata["dc:title"] = dcTitle;
            }
            if (dcLanguage != null) { pdfDocument.Metadata["dc:language"] = dcLanguage; }
            if (dcFormat != null) { pdfDocument.Metadata["dc:format"] = dcFormat; }
            if (pdfaid_conformance != null) { pdfDocument.Metadata["pdfaid:conformance"] = pdfaid_conformance; }
            if (pdfaid_part != null) { pdfDocument.Metadata["pdfaid:part"] = pdfaid_part; }
            if (pdfuaid_part != null) { pdfDocument.Metadata["pdfuaid:part"] = pdfuaid_part; }
        }

        /// <summary>
        /// Clears the info dictionary and all XMP metadata. It then writes back only the dates, the
        /// title taken from XMP dc:title, language, format and the PDF/A and PDF/UA identifiers.
        /// </summary>
        private void RemoveXmpMetadata(Document pdfDocument)
        {
            var createDate = pdfDocument.Metadata["xmp:CreateDate"];
            var modifyDate = pdfDocument.Metadata["xmp:ModifyDate"];
            var dcTitle = pdfDocument.Metadata["dc:title"];
            var dcLanguage = pdfDocument.Metadata["dc:language"];
            var dcFormat = pdfDocument.Metadata["dc:format"];

            // If both date sources fail, the value stays at DateTime's default, 0001-01-01
            // 00:00:00.
            DateTime createDateValue = new DateTime();
            try
            {
                createDateValue = pdfDocument.Info.CreationDate;
            }
            catch (Exception)
            {
                if (createDate != null)
                {
                    createDateValue = createDate.ToDateTime();
                }
            }
            DateTime modifyDateValue = new DateTime();
            try
            {
                modifyDateValue = pdfDocument.Info.ModDate;
            }
            catch (Exception)
            {
                if (modifyDate != null)
                {
                    modifyDateValue = modifyDate.ToDateTime();
                }
            }
            // Clear runs first, so the title, dates and blank Creator and Producer below are the
            // only info values written back.
            pdfDocument.Info.Clear();
            pdfDocument.Info.Title = dcTitle?.ToString() ?? "";
            pdfDocument.Info.CreationDate = createDateValue;
            pdfDocument.Info.ModDate = modifyDateValue;
            pdfDocument.Info.Creator = "";
            pdfDocument.Info.Producer = "";
            // Captured before Metadata.Clear, which would otherwise discard them.
            var pdfaid_conformance = pdfDocument.Metadata["pdfaid:conformance"];
            var pdfaid_part = pdfDocument.Metadata["pdfaid:part"];
            var pdfuaid_part = pdfDocument.Metadata["pdfuaid:part"];
            pdfDocument.Metadata.Clear();

            // Restores the original XMP dates, or formats the info-derived dates the same way as
            // on the selective path.
            if (createDate != null) { pdfDocument.Metadata["xmp:CreateDate"] = createDate; } else { pdfDocument.Metadata["xmp:CreateDate"] = createDateValue.ToString("yyyy-MM-ddTHH:mm:ssZ"); }
            if (modifyDate != null) { pdfDocument.Metadata["xmp:ModifyDate"] = modifyDate; } else { pdfDocument.Metadata["xmp:ModifyDate"] = modifyDateValue.ToString("yyyy-MM-ddTHH:mm:ssZ"); }
            if (dcTitle != null) { pdfDocument.Metadata["dc:title"] = dcTitle; }
            if (dcLanguage != null) { pdfDocument.Metadata["dc:language"] = dcLanguage; }
            if (dcFormat != null) { pdfDocument.Metadata["dc:format"] = dcFormat; }
            if (pdfaid_conformance != null) { pdfDocument.Metadata["pdfaid:conformance"] = pdfaid_conformance; }
            if (pdfaid_part != null) { pdfDocument.Metadata["pdfaid:part"] = pdfaid_part; }
            if (pdfuaid_part != null) { pdfDocument.Metadata["pdfuaid:part"] = pdfuaid_part; }

            // Sets every remaining info key to null except CreationDate, ModDate and Title, which
            // includes the Creator and Producer blanked above.
            var IndexList = pdfDocument.Info.Keys.Where(key => !key.Equals("CreationDate", StringComparison.OrdinalIgnoreCase) && !key.Equals("ModDate", StringComparison.OrdinalIgnoreCase) && !key.Equals("Title", StringComparison.OrdinalIgnoreCase)).ToList();
            foreach (string key in IndexList)
            {
                pdfDocument.Info[key] = null;
            }
        }

        /// <summary>
        /// Flattens each file-attachment annotation instead of deleting it, walking backward from
        /// Count to 1 like the other annotation loops.
        /// </summary>
        private void RemoveEmbeddedFiles(Page page)
        {
            for (int i = page.Annotations.Count; i > 0; i--)
            {
                Annotation annotation = page.Annotations[i];

                if (annotation is FileAttachmentAnnotation)
                {
                    annotation.Flatten();
                }
            }
        }
    }
}
