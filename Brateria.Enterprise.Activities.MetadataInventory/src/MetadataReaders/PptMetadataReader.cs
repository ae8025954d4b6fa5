/*
 * Reads a presentation's built-in and custom document properties through Aspose.Slides into a new
 * DocumentMetadata. Non-blank built-in text values are copied, and each list field gets at most
 * one unsplit value. Custom properties are enumerated by index and stored under their names. The
 * settings argument is not used.
 */
using Aspose.Slides.Charts;
using Brateria.Enterprise.Activities.MetadataInventory.Settings;
using Brateria.Enterprise.Common.Structures;


namespace Brateria.Enterprise.Activities.MetadataInventory.MetadataReaders
{
    internal class PptMetadataReader
    {
        public DocumentMetadata ExtractMetadata(string filePath, MetadataInventorySettings settings)
        {
            DocumentMetadata metadata = new DocumentMetadata();

            // Open document
            using (Aspose.Slides.Presentation presentation = new Aspose.Slides.Presentation(filePath))
            {

                // Read once and used for every property below while the presentation is still
                // open.
                Aspose.Slides.IDocumentProperties documentProperties = presentation.DocumentProperties;

                // Extract other common metadata
                if (!string.IsNullOrWhiteSpace(documentProperties.Title))
                    metadata.Title.Add(documentProperties.Title);
                if (!string.IsNullOrWhiteSpace(documentProperties.Author))
                    metadata.Author.Add(documentProperties.Author);
                if (!string.IsNullOrWhiteSpace(documentProperties.Subject))
                    metadata.Subject.Add(documentProperties.Subject);
                if (!string.IsNullOrWhiteSpace(documentProperties.Keywords))
                    metadata.Keywords.Add(documentProperties.Keywords);
                if (!string.IsNullOrWhiteSpace(documentProperties.Category))
                    metadata.Category = documentProperties.Category;
                if (!string.IsNullOrWhiteSpace(documentProperties.Comments))
                    metadata.Comments = documentProperties.Comments;
                if (!string.IsNullOrWhiteSpace(documentProperties.LastSavedBy))
                    metadata.LastSavedBy = documentProperties.LastSavedBy;
                if (!string.IsNullOrWhiteSpace(documentProperties.Company))
                    metadata.Company = documentProperties.Company;
                if (!string.IsNullOrWhiteSpace(documentProperties.Manager))
                    metadata.Manager = documentProperties.Manager;




                // Extract custom properties
                int customPropertiesCount = documentProperties.CountOfCustomProperties;
                // Each name is fetched by position, then its value is looked up by name through
                // the indexer.
                for (int i = 0; i < customPropertiesCount; i++)
                {
                    string propertyName = documentProperties.GetCustomPropertyName(i);
                    object propertyValue = documentProperties[propertyName];
                    // A null value is stored as null rather than skipped or turned into an empty
                    // string.
                    metadata.CustomProperties.Add(propertyName, propertyValue?.ToString());
                }
            }

            return metadata;
        }
    }
}
