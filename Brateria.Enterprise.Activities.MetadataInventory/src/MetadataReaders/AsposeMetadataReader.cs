/*
 * Reads PDF metadata with Aspose.Pdf into a DocumentMetadata, adding to a caller-supplied instance
 * when one is given. ExtractPdfMetadata opens the file and copies the document information
 * dictionary (Info) into list and scalar fields. It then reads XMP entries from Metadata and sends
 * every key outside a fixed key list into CustomProperties. Last, it calls ExtractImageMetadata
 * when the settings ask for PDF image checks. List fields are filled by splitting on semicolons
 * and adding only parts not already present, so reading into the same instance again does not
 * duplicate values. Most single-field reads have their own empty catch, so one unreadable entry
 * does not stop the rest.
 */
using Aspose.Pdf;
using Aspose.Pdf.Drawing;
using Brateria.Enterprise.Activities.MetadataInventory.Settings;
using Brateria.Enterprise.Common.Structures;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Brateria.Enterprise.Activities.MetadataInventory.MetadataReaders
{
    /// <summary>
    /// Has no fields, so one instance holds no state between calls.
    /// </summary>
    internal class AsposeMetadataReader
    {
        /// <summary>
        /// Returns orgMetadata itself with the PDF values added when it is not null, otherwise a
        /// new instance. Any exception from opening the document propagates, because the Document
        /// constructor is outside every try.
        /// </summary>
        public DocumentMetadata ExtractPdfMetadata(string filePath, DocumentMetadata orgMetadata, MetadataInventorySettings settings)
        {
            // Adding to orgMetadata lets the values already in that instance be combined with
            // these; the Contains checks below keep its lists free of repeats.
            DocumentMetadata pdfMetaData = orgMetadata ?? new DocumentMetadata();

            // Open document
            using Document pdfDocument = new Document(filePath);
            {

                //EXTRAKT INFO
                if (pdfDocument.Info != null)
                {
                    // Each Info field has its own try, so a failure reading one field still lets
                    // the others run.
                    try
                    {
                        if (pdfDocument.Info.Title != null)
                        {
                            // Example: a Title of "Report;Draft" adds "Report" and "Draft". Parts
                            // are not trimmed, so "Report; Draft" adds " Draft" with its leading
                            // space.
                            string[] subjects = pdfDocument.Info.Title.Split(";");
                            foreach (var subject in subjects)
                            {
                                if (!pdfMetaData.Title.Contains(subject))
                                {
                                    pdfMetaData.Title.Add(subject);
                                }
                            }
                        }
                    }
                    catch (Exception ex) { }

                    try
                    {
                        if (pdfDocument.Info.Author != null)
                        {
                            string[] subjects = pdfDocument.Info.Author.Split(";");
                            foreach (var subject in subjects)
                            {
                                if (!pdfMetaData.Author.Contains(subject))
                                {
                                    pdfMetaData.Author.Add(subject);
                                }
                            }
                        }
                    }
                    catch (Exception ex) { }

                    try
                    {
                        if (pdfDocument.Info.Subject != null)
                        {
                            string[] subjects = pdfDocument.Info.Subject.Split(";");
                            foreach (var subject in subjects)
                            {
                                if (!pdfMetaData.Subject.Contains(subject))
                                {
                                    pdfMetaData.Subject.Add(subject);
                                }

                            }
                        }

                    }
                    catch (Exception ex) { }


                    try
                    {
                        if (pdfDocument.Info.Keywords != null)
                        {
                            string[] subjects = pdfDocument.Info.Keywords.Split(";");
                            foreach (var subject in subjects)
                            {
                                if (!pdfMetaData.Keywords.Contains(subject))
                                {
                                    pdfMetaData.Keywords.Add(subject);
                                }
                            }
                        }
                    }
                    catch (Exception ex) { }

                    try
                    {
                        if (pdfDocument.Info.Creator != null)
                        {
                            string[] subjects = pdfDocument.Info.Creator.Split(";");
                            foreach (var subject in subjects)
                            {
                                if (!pdfMetaData.Creator.Contains(subject))
                                {
                                    pdfMetaData.Creator.Add(subject);
                                }
                            }
                        }
                    }
                    catch (Exception ex) { }

                    try
                    {
                        if (pdfDocument.Info.Producer != null)
                        {
                            string[] subjects = pdfDocument.Info.Producer.Split(";");
                            foreach (var subject in subjects)
                            {
                                if (!pdfMetaData.Producer.Contains(subject))
                                {
                                    pdfMetaData.Producer.Add(subject);
                                }
                            }
                        }
                    }
                    catch (Exception ex) { }

                    try
                    {
                        // Scalar Info values overwrite whatever orgMetadata already held in these
                        // fields.
                        pdfMetaData.Trapped = pdfDocument.Info.Trapped;
                    }
                    catch (Exception ex) { }

                    try
                    {
                        pdfMetaData.CreationDate = pdfDocument.Info.CreationDate;

                    }
                    catch (Exception ex) { }
                    try
                    {
                        pdfMetaData.ModificationDate = pdfDocument.Info.ModDate;

                    }
                    catch (Exception ex) { }

                    // Lists the Info keys already handled above so the custom pass skips them; the
                    // comparison below ignores case.
                    List<string> listInfoFixed = new List<string>() { "Author", "Creator", "Subject", "Keywords", "Title", "CreationDate", "ModDate", "Producer", "Title" };

                    // Add other custom properties
                    var listPdf = pdfDocument.Info.Keys.Where(key => !listInfoFixed.Any(p => key.Equals(p, StringComparison.OrdinalIgnoreCase))).ToList();

                    // Each remaining Info key with a non-null value becomes either the Company
                    // field or a custom property.
                    foreach (var customProp in listPdf)
                    {
                        if (pdfDocument.Info[customProp] != null)
                        {
                            // Company is matched with ordinal, case-sensitive Equals, so a key
                            // spelled "company" falls through to CustomProperties.
                            if (customProp.Equals("Company"))
                            {
                                pdfMetaData.Company = pdfDocument.Info[customProp];
                            }
                            else if (!pdfMetaData.CustomProperties.ContainsKey(customProp))
                            {
                                // The first value per key is kept; a key already present from
                                // orgMetadata is not overwritten.
                                pdfMetaData.CustomProperties.Add(customProp, pdfDocument.Info[customProp]);
                            }

                        }
                    }
                }

                // XMP keys excluded from the custom-property pass below. List.Contains compares
                // exactly, so only these spellings are excluded.
                List<string> listFixed = new List<string>() { "dc:title","dc:creator","dc:language","dc:description","dc:format",
                    "dc:subject","xmp:CreatorTool","xmp:CreateDate","xmp:ModifyDate","xmp:MetadataDate","pdfuaid:part"
                    ,"pdfaid:part","pdfaid:conformance","xmpMM:DocumentID","xmpMM:InstanceID",
                    "xmpMM:OriginalDocumentID","xmpRights:WebStatement","pdf:Keywords","pdf:Producer","xapMM:DocumentID"};

                // Extract title
                try
                {
                    // When dc:title is absent, the "" fallback splits to a single empty string,
                    // and that empty string is added to TitleDc once.
                    string[] subjects = (pdfDocument.Metadata["dc:title"]?.ToString() ?? "").Split(";");
                    foreach (var subject in subjects)
                    {
                        if (!pdfMetaData.TitleDc.Contains(subject))
                        {
                            pdfMetaData.TitleDc.Add(subject);
                        }
                    }
                }
                catch (Exception ex) { };

                // Extract author
                try
                {
                    // dc:creator parts go to CreatorDc, kept apart from the Creator list filled
                    // from Info.
                    string[] subjects = (pdfDocument.Metadata["dc:creator"]?.ToString() ?? "").Split(";");
                    foreach (var subject in subjects)
                    {
                        if (!pdfMetaData.CreatorDc.Contains(subject))
                        {
                            pdfMetaData.CreatorDc.Add(subject);
                        }
                    }
                }
                catch (Exception ex) { };

                // Extract description
                try
                {
                    string[] subjects = (pdfDocument.Metadata["dc:description"]?.ToString() ?? "").Split(";");
                    foreach (var subject in subjects)
                    {
                        if (!pdfMetaData.DescriptionDc.Contains(subject))
                        {
                            pdfMetaData.DescriptionDc.Add(subject);
                        }
                    }
                }
                catch (Exception ex) { };



                // Extract keywords
                try
                {
                    // Parts from this XMP key are merged into the same Keywords list that was
                    // filled from Info.
                    string[] subjects = (pdfDocument.Metadata["dc:Keywords"]?.ToString() ?? "").Split(";");
                    foreach (var subject in subjects)
                    {
                        if (!pdfMetaData.Keywords.Contains(subject))
                        {
                            pdfMetaData.Keywords.Add(subject);
                        }
                    }
                }
                catch (Exception ex) { };

                // Extract subject/s
                try
                {
                    // dc:subject parts go to SubjectDc, separate from the Subject list filled from
                    // Info.
                    string[] subjects = (pdfDocument.Metadata["dc:subject"]?.ToString() ?? "").Split(";");
                    foreach (var subject in subjects)
                    {
                        if (!pdfMetaData.SubjectDc.Contains(subject))
                        {
                            pdfMetaData.SubjectDc.Add(subject);
                        }
                    }
                }
                catch (Exception ex) { };

                // Extract language and format
                pdfMetaData.LanguageDc = pdfDocument.Metadata["dc:language"]?.ToString() ?? "";
                // These scalar reads and the dates below are outside any try, so an exception here
                // propagates out of the method.
                pdfMetaData.FormatDc = pdfDocument.Metadata["dc:format"]?.ToString() ?? "";

                pdfMetaData.XmpRightWebStatement = pdfDocument.Metadata["xmpRights:WebStatement"]?.ToString() ?? "";
                pdfMetaData.XmpCreatorTool = pdfDocument.Metadata["xmp:CreatorTool"]?.ToString() ?? "";
                // The null-conditional leaves each date null when its key is missing.
                pdfMetaData.XmpModifyDate = pdfDocument.Metadata["xmp:ModifyDate"]?.ToDateTime();
                pdfMetaData.XmpMetadataDate = pdfDocument.Metadata["xmp:MetadataDate"]?.ToDateTime();
                pdfMetaData.XmpCreateDate = pdfDocument.Metadata["xmp:CreateDate"]?.ToDateTime();



                // Add other custom properties
                foreach (var customProp in pdfDocument.Metadata)
                {
                    // Runs for every XMP entry whose key is not in listFixed.
                    if (!listFixed.Contains(customProp.Key))
                    {
                        if (!string.IsNullOrWhiteSpace(customProp.Value?.ToString() ?? ""))
                        {
                            try
                            {
                                // For each such entry with a non-blank value, the dc:SubjectDc
                                // entry is split and merged into SubjectDc. The Contains check
                                // means later passes add nothing already there.
                                string[] subjects = (pdfDocument.Metadata["dc:SubjectDc"]?.ToString() ?? "").Split(";");
                                foreach (var subject in subjects)
                                {
                                    if (!pdfMetaData.SubjectDc.Contains(subject))
                                    {
                                        pdfMetaData.SubjectDc.Add(subject);
                                    }
                                }
                            }
                            catch (Exception ex) { };
                        }
                        if (!pdfMetaData.CustomProperties.ContainsKey(customProp.Key))
                        {
                            // XMP custom values pass through CleanString before they are stored,
                            // while Info custom values are stored as read.
                            pdfMetaData.CustomProperties.Add(customProp.Key, CleanString(customProp.Value?.ToString() ?? ""));
                        }


                    }
                }

                //IMAGES
                if (settings.IsCheckPdfImages)
                {
                    // Runs inside the using scope, so the document is still open while its images
                    // are read.
                    ExtractImageMetadata(pdfDocument, pdfMetaData);
                }
            }

            return pdfMetaData;
        }

        /// <summary>
        /// Replaces separators and line breaks with spaces, double quotes with single quotes, then
        /// trims the ends. Example: a;b CR LF c|"d" becomes a b, two spaces, c 'd'.
        /// </summary>
        private string CleanString(string input)
        {
            // Null and empty input come back unchanged.
            if (string.IsNullOrEmpty(input))
                return input;

            // Better: replace problematic characters with safe alternatives
            string cleaned = input;
            cleaned = cleaned.Replace(";", " ");      // Replace semicolon with space
            cleaned = cleaned.Replace("\r", " ");     // Replace CR with space
            cleaned = cleaned.Replace("\n", " ");     // Replace LF with space
            cleaned = cleaned.Replace("\"", "'");     // Replace double quote with single quote
            cleaned = cleaned.Replace("|", " ");      // Replace pipe with space

            return cleaned.Trim();
        }


        /// <summary>
        /// Extracts metadata information from images embedded in a PDF document.
        /// </summary>
        /// <remarks>This method analyzes each image resource in the provided PDF document, extracting
        /// detailed metadata for each image, including properties such as dimensions, resolution, color format, and other
        /// embedded attributes. Extracted metadata is stored in the provided <see cref="DocumentMetadata"/> instance.
        /// The method does not modify the PDF document.</remarks>
        /// <param name="pdfDocument">The PDF document from which image metadata will be extracted. Must not be null and must contain one or more
        /// pages with image resources.</param>
        /// <param name="pdfMetaData">An instance of DocumentMetadata that will be populated with the extracted image metadata. The metadata for
        /// each image is added to the Images collection of this instance.</param>
        public void ExtractImageMetadata(Document pdfDocument, DocumentMetadata pdfMetaData)
        {
            // Aspose page collections are 1-based, so the loop runs from 1 to Count inclusive.
            for (int pageNo = 1; pageNo <= pdfDocument.Pages.Count; pageNo++)
            {
                // Each page is disposed at the end of its iteration.
                using (Page page = pdfDocument.Pages[pageNo])
                {
                    Aspose.Pdf.XImageCollection images = page.Resources.Images;
                    if (images == null || images.Count == 0)
                        continue;

                    // Process each image
                    for (int imgIndex = 1; imgIndex <= images.Count; imgIndex++)
                    {
                        // The image collection is also indexed from 1. imgIndex is stored as it
                        // is, so ImageIndex, like PageNumber, is 1-based in the result.
                        Aspose.Pdf.XImage img = images[imgIndex];

                        //FIRST EXTRAKT INFO WITH ASPOSE
                        PdfImageMetadata imgMetadata = new PdfImageMetadata
                        {
                            ImageName = img.Name,
                            ImageType = img.FilterType.ToString(),
                            PageNumber = pageNo,
                            ImageIndex = imgIndex
                        };

                        //THEN EXTRAKT INFO USING MetadataExtractor PACKAGE
                        using (MemoryStream ms = new MemoryStream())
                        {
                            // Every image is re-encoded as JPEG in memory so that
                            // MetadataExtractor can read it from a stream.
                            img.Save(ms, ImageFormat.Jpeg);
                            // Save leaves the stream position at the end; without rewinding, the
                            // reader would start past the data.
                            ms.Seek(0, SeekOrigin.Begin);

                            var directories = MetadataExtractor.ImageMetadataReader.ReadMetadata(ms);

                            // Drops directories that describe the JPEG container itself. Names are
                            // upper-cased before the lookup, so "Jpeg" and "JPEG" both match.
                            List<string> skipDirectories = new List<string>() { "JFIF", "HUFFMAN", "JPEG", "FILE TYPE", "ADOBE JPEG" };

                            // Process metadata
                            foreach (var directory in directories)
                            {
                                if (!skipDirectories.Contains(directory.Name.ToUpper()))
                                {
                                    foreach (var tag in directory.Tags)
                                    {
                                        imgMetadata.MetadataProperties.Add(new MetadataProperty
                                        {
                                            Directory = directory.Name,
                                            Name = tag.Name,
                                            Value = tag.Description
                                        });
                                    }

                                }
                            }


                        }


                        // An image whose tags all fell in skipped directories produces no entry in
                        // Images.
                        if (imgMetadata.MetadataProperties.Any())
                        {
                            pdfMetaData.Images.Add(imgMetadata);
                        }
                    }
                }
            }
        }
    }
}
