/*
 * Reads PDF metadata with the Foxit SDK into a new DocumentMetadata and records the page count.
 * ExtractPdfMetadata loads the document. When the metadata object reports empty, it returns early
 * with only PageCount set. Otherwise it reads fixed keys and then every custom key. Fixed-key
 * values go through AddToList, which strips quotes, splits on commas and drops repeats, and some
 * keys fill two lists at once. All reading runs under one static lock, so no two threads read a
 * document through this class at the same time.
 */
using Brateria.Enterprise.Activities.MetadataInventory.Settings;
using Brateria.Enterprise.Common.Structures;
using System;
using System.Collections.Generic;

using foxit.common;
using foxit.pdf;


namespace Brateria.Enterprise.Activities.MetadataInventory.MetadataReaders
{
    internal class FoxitMetadataReader
    {
        /// <summary>
        /// Static, so every FoxitMetadataReader instance in the process shares this one lock.
        /// </summary>
        private static readonly object _metadataLock = new object();

        /// <summary>
        /// Takes no existing metadata or settings and always starts from an empty result.
        /// </summary>
        public DocumentMetadata ExtractPdfMetadata(string filePath)
        {
            DocumentMetadata pdfMetaData = new DocumentMetadata();
            lock (_metadataLock)
            {
                using (foxit.pdf.PDFDoc pdfDocument = new foxit.pdf.PDFDoc(filePath))
                {
                    // Open document
                    pdfDocument.Load(null);
                    // Read right after Load and before the emptiness check, so PageCount is set
                    // even on the early return.
                    pdfMetaData.PageCount = pdfDocument.GetPageCount();

                    // get metadata from meta stream
                    using (foxit.pdf.Metadata metaData = new foxit.pdf.Metadata(pdfDocument))
                    {
                        // Returning inside the using and lock blocks still disposes both Foxit
                        // objects and releases the lock.
                        if (metaData.IsEmpty())
                        {
                            return pdfMetaData;
                        }

                        // Extract title
                        foxit.common.WStringArray arrayProperty = metaData.GetValues("Title");

                        // GetSize and GetAt use uint indices. Each title value is offered to both
                        // Title and TitleDc.
                        for (uint i = 0; i < arrayProperty.GetSize(); i++)
                        {
                            AddToList(pdfMetaData.Title, arrayProperty.GetAt(i));
                            AddToList(pdfMetaData.TitleDc, arrayProperty.GetAt(i));
                        }


                        // Extract author
                        arrayProperty = metaData.GetValues("Author");

                        for (uint i = 0; i < arrayProperty.GetSize(); i++)
                        {
                            AddToList(pdfMetaData.Author, arrayProperty.GetAt(i));
                        }

                        // Extract subject
                        arrayProperty = metaData.GetValues("Subject");

                        for (uint i = 0; i < arrayProperty.GetSize(); i++)
                        {
                            AddToList(pdfMetaData.Subject, arrayProperty.GetAt(i));
                            AddToList(pdfMetaData.SubjectDc, arrayProperty.GetAt(i));
                        }


                        // Extract keywords
                        arrayProperty = metaData.GetValues("Keywords");

                        for (uint i = 0; i < arrayProperty.GetSize(); i++)
                        {
                            AddToList(pdfMetaData.Keywords, arrayProperty.GetAt(i));
                        }

                        // Extract creator
                        arrayProperty = metaData.GetValues("Creator");

                        for (uint i = 0; i < arrayProperty.GetSize(); i++)
                        {
                            AddToList(pdfMetaData.Creator, arrayProperty.GetAt(i));
                            AddToList(pdfMetaData.CreatorDc, arrayProperty.GetAt(i));
                        }

                        // Extract producer
                        arrayProperty = metaData.GetValues("Producer");

                        for (uint i = 0; i < arrayProperty.GetSize(); i++)
                        {
                            AddToList(pdfMetaData.Producer, arrayProperty.GetAt(i));
                        }


                        // Extract CreatorTool
                        arrayProperty = metaData.GetValues("CreatorTool");

                        // CreatorTool values are kept in their own list, separate from Creator.
                        for (uint i = 0; i < arrayProperty.GetSize(); i++)
                        {
                            AddToList(pdfMetaData.CreatorTool, arrayProperty.GetAt(i));
                        }

                        // Add other custom properties
                        WStringArray customProperties = metaData.GetCustomerKeys();

                        // Custom keys are read one by one, and each key's values are joined into
                        // one string.
                        for (uint i = 0; i < customProperties.GetSize(); i++)
                        {
                            arrayProperty = metaData.GetValues(customProperties.GetAt(i));
                            string value = "";
                            // Values are joined with no separator, so "a" and "b" are stored as
                            // "ab". AddToList is not used here, so quotes and commas stay.
                            for (uint s = 0; s < arrayProperty.GetSize(); s++)
                            {
                                value += arrayProperty.GetAt(s);
                            }

                            // The first value per key is kept.
                            if (!pdfMetaData.CustomProperties.ContainsKey(customProperties.GetAt(i)))
                            {
                                pdfMetaData.CustomProperties.Add(customProperties.GetAt(i), value);
                            }
                        }
                    }
                }
            }
            return pdfMetaData;
        }

        /// <summary>
        /// Removes single and double quotes, then adds the value; a value with commas is split and
        /// each trimmed part is added if missing. Example: "Smith, O'Neil" becomes "Smith, ONeil"
        /// and adds "Smith" and "ONeil". Null, blank, and values already present as a whole are
        /// ignored.
        /// </summary>
        private void AddToList(List<string> list, string value)
        {
            if (value == null)
            {
                return;
            }
            value = value.Replace("'", "").Replace("\"", "");
            if (!string.IsNullOrWhiteSpace(value))
            {
                // This check uses the whole value; the parts of a comma list are checked one by
                // one below.
                if (!list.Contains(value))
                {
                    if (value.Contains(","))
                    {
                        //THEN SET SOME PROPERTIES TO LIST
                        string[] sa = value.Split(',');
                        foreach (var s in sa)
                        {
                            if (!list.Contains(s.Trim()))
                            {
                                list.Add(s.Trim());
                            }

                        }
                    }
                    else
                    {
                        // A value without commas is added untrimmed.
                        list.Add(value);
                    }

                }

            }

        }

    }
}
