/*
 * Reads a Word document's built-in and custom properties through Aspose.Words into a new
 * DocumentMetadata; the settings argument is not used.
 */
using Aspose.Words.Properties;
using Brateria.Enterprise.Activities.MetadataInventory.Settings;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Activities.MetadataInventory.MetadataReaders
{
    internal class WordMetadataReader
    {
        public DocumentMetadata ExtractMetadata(string filePath, MetadataInventorySettings settings) {

            DocumentMetadata metadata = new DocumentMetadata();
            // First, read all the normal properties.
            Aspose.Words.Document doc = new Aspose.Words.Document(filePath);
            BuiltInDocumentProperties properties = doc.BuiltInDocumentProperties;
            //  title, subject, author, manager, company, category, keywords, desc, last_modified_by etc..
            metadata.Title.Add(properties.Title);
            // Unlike the Excel and PowerPoint readers, values are added without a blank check, so
            // empty values can end up in the lists and fields.
            metadata.Author.Add(properties.Author);
            metadata.Subject.Add(properties.Subject);
            metadata.Keywords.Add(properties.Keywords);
            metadata.Category = properties.Category;
            metadata.Comments = properties.Comments;
            metadata.LastSavedBy = properties.LastSavedBy;
            metadata.Company = properties.Company;
            metadata.Manager = properties.Manager;


            // Next, read all the custom properties.
            foreach (Aspose.Words.Properties.DocumentProperty customProperty in doc.CustomDocumentProperties)
            {
                // Each custom property's value is stored as ToString() text under the property's
                // name.
                metadata.CustomProperties.Add(customProperty.Name, customProperty.Value.ToString());
            }


            return metadata;

        }


    }

}
