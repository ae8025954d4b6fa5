/*
 * Reads an Excel workbook's built-in and custom document properties through Aspose.Cells into a
 * new DocumentMetadata. Built-in text values are copied only when not blank, each list field gets
 * at most one unsplit value, and every custom property is stored as text under its name. The
 * settings argument is not used.
 */
using Brateria.Enterprise.Activities.MetadataInventory.Settings;
using Brateria.Enterprise.Common.Structures;

using Aspose.Cells;

namespace Brateria.Enterprise.Activities.MetadataInventory.MetadataReaders
{
    internal class ExcelMetadataReader
    {
        /// <summary>
        /// Any exception from opening the workbook or from the custom-property loop propagates to
        /// the caller.
        /// </summary>
        public DocumentMetadata ExtractMetadata(string filePath, MetadataInventorySettings settings)
        {
            DocumentMetadata metadata = new DocumentMetadata();

            // Open the workbook
            using (Workbook workbook = new Workbook(filePath))
            {
                Aspose.Cells.Properties.BuiltInDocumentPropertyCollection bip = workbook.BuiltInDocumentProperties;

                //  title, subject, author, manager, company, category, keywords, desc, last_modified_by etc..
                if (!string.IsNullOrWhiteSpace(bip.Title))
                {
                    metadata.Title.Add(bip.Title);
                }
                if (!string.IsNullOrWhiteSpace(bip.Author))
                {
                    metadata.Author.Add(bip.Author);
                }
                if (!string.IsNullOrWhiteSpace(bip.Subject))
                {
                    metadata.Subject.Add(bip.Subject);
                }
                if (!string.IsNullOrWhiteSpace(bip.Keywords))
                {
                    // Keywords are added as one string, with no splitting on separators.
                    metadata.Keywords.Add(bip.Keywords);
                }
                if (!string.IsNullOrWhiteSpace(bip.Category))
                { metadata.Category = bip.Category; }
                if (!string.IsNullOrWhiteSpace(bip.Comments))
                { metadata.Comments = bip.Comments; }
                if (!string.IsNullOrWhiteSpace(bip.LastSavedBy))
                { metadata.LastSavedBy = bip.LastSavedBy; }
                if (!string.IsNullOrWhiteSpace(bip.Company))
                { metadata.Company = bip.Company; }
                if (!string.IsNullOrWhiteSpace(bip.Manager))
                { metadata.Manager = bip.Manager; }

                // get custom properties
                Aspose.Cells.Properties.CustomDocumentPropertyCollection cip = workbook.CustomDocumentProperties;
                foreach (Aspose.Cells.Properties.DocumentProperty property in cip)
                {
                    // Added in collection order, with the property name as key and the value's
                    // ToString() text as value.
                    metadata.CustomProperties.Add(property.Name, property.Value.ToString());
                }
            }

            return metadata;
        }
    }
}
