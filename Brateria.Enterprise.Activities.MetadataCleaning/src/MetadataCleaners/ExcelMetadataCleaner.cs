/*
 * Loads a workbook, runs each built-in document property through PropertyCleaner with the setting
 * that governs it, then treats custom properties by the custom-properties setting, and saves the
 * result to a separate output path. One ConcurrentBag is created per call, handed to every
 * cleaning step and returned, so callers get the entries gathered during this file's cleaning. The
 * success code is returned only after the save succeeds.
 */
using Aspose.Cells;
using Brateria.Enterprise.Activities.MetadataCleaning.Helpers;
using Brateria.Enterprise.Activities.MetadataCleaning.Settings;
using System.Collections.Concurrent;
using BuiltInDocumentPropertyCollection = Aspose.Cells.Properties.BuiltInDocumentPropertyCollection;
using CustomDocumentPropertyCollection = Aspose.Cells.Properties.CustomDocumentPropertyCollection;

namespace Brateria.Enterprise.Activities.MetadataCleaning.MetadataCleaners
{
    class ExcelMetadataCleaner
    {

        /// <summary>
        /// Cleans built-in and custom properties and saves to outputPath. Returns 1 once saved;
        /// load or save exceptions propagate.
        /// </summary>
        public (int cleaningSucceded, ConcurrentBag<string>) Clean(string filePath, string outputPath, MetadataCleaningSettings settings, List<string> removalPatterns, List<string> exclusionPatterns)
        {
            // Every CleanProperty call below and the CleanAlways branch share this bag. It is
            // returned as the second tuple item.
            var log = new ConcurrentBag<string>();

            // If loading fails, the exception leaves Clean before anything is saved or returned.
            using (var workbook = new Workbook(filePath))
            {
                BuiltInDocumentPropertyCollection builtInDocumentProperties = workbook.BuiltInDocumentProperties;
                // Each property is assigned only when cleaning changed it, so untouched values are
                // not rewritten.
                string? value = PropertyCleaner.CleanProperty("Title", builtInDocumentProperties.Title, settings.IsCleanTitle, removalPatterns, exclusionPatterns, log);
                // Strings compare by value, so a null that stays null, or text returned unchanged,
                // causes no assignment.
                if (value != builtInDocumentProperties.Title)
                    builtInDocumentProperties.Title = value;
                value = PropertyCleaner.CleanProperty("Author", builtInDocumentProperties.Author, settings.IsCleanAuthor, removalPatterns, exclusionPatterns, log);
                if (value != builtInDocumentProperties.Author)
                    builtInDocumentProperties.Author = value;
                // LastSavedBy is governed by the IsCleanAuthor setting.
                value = PropertyCleaner.CleanProperty("LastSavedBy", builtInDocumentProperties.LastSavedBy, settings.IsCleanAuthor, removalPatterns, exclusionPatterns, log);
                // The assignment on the next line is still guarded by this condition, despite its
                // indentation.
                if (value != builtInDocumentProperties.LastSavedBy)
                builtInDocumentProperties.LastSavedBy = value;
                value = PropertyCleaner.CleanProperty("Subject", builtInDocumentProperties.Subject, settings.IsCleanSubject, removalPatterns, exclusionPatterns, log);
                if (value != builtInDocumentProperties.Subject)
                    builtInDocumentProperties.Subject = value;
                value = PropertyCleaner.CleanProperty("Keywords", builtInDocumentProperties.Keywords, settings.IsCleanKeywords, removalPatterns, exclusionPatterns, log);
                if (value != builtInDocumentProperties.Keywords)
                    builtInDocumentProperties.Keywords = value;
                value = PropertyCleaner.CleanProperty("Category", builtInDocumentProperties.Category, settings.IsCleanCategory, removalPatterns, exclusionPatterns, log);
                if (value != builtInDocumentProperties.Category)
                    builtInDocumentProperties.Category = value;
                value = PropertyCleaner.CleanProperty("Comments", builtInDocumentProperties.Comments, settings.IsCleanComments, removalPatterns, exclusionPatterns, log);
                if (value != builtInDocumentProperties.Comments)
                    builtInDocumentProperties.Comments = value;
                // Company is cleaned here under IsCleanCompany like the other built-in properties.
                value = PropertyCleaner.CleanProperty("Company", builtInDocumentProperties.Company, settings.IsCleanCompany, removalPatterns, exclusionPatterns, log);
                if (value != builtInDocumentProperties.Company)
                    builtInDocumentProperties.Company = value;
                value = PropertyCleaner.CleanProperty("Manager", builtInDocumentProperties.Manager, settings.IsCleanManager, removalPatterns, exclusionPatterns, log);
                if (value != builtInDocumentProperties.Manager)
                    builtInDocumentProperties.Manager = value;

                // Under conditional cleaning only string-valued custom properties are checked. A
                // property is removed only when its cleaned value is null or empty; a changed
                // non-empty value is not written back.
                if (settings.IsCleanCustomProperties == CleaningConditions.CleanConditionallyByRegex)
                {
                    CustomDocumentPropertyCollection customProperties = workbook.CustomDocumentProperties;
                    List<string> keysToRemove = new List<string>();
                    foreach (var property in customProperties)
                    {
                        // Handle only string props
                        if (property.Value is not string) continue;
                        // textValue cannot be null here, because null and non-string values fail
                        // the is-string test above. For example, a numeric property holding 42 is
                        // skipped.
                        var textValue = property.Value as string;
                        // The property's own name is passed as the label, and the mode is passed
                        // as a constant matching this branch.
                        var cleaned = PropertyCleaner.CleanProperty(property.Name, textValue, CleaningConditions.CleanConditionallyByRegex, removalPatterns, exclusionPatterns, log);
                        if (cleaned != textValue)
                        {
                            // For example, if cleaning turns "Draft v2" into an empty string, the
                            // name is queued for removal. If it turns it into "Draft", the
                            // workbook keeps "Draft v2".
                            if (String.IsNullOrEmpty(cleaned))
                                keysToRemove.Add(property.Name);
                        }
                    }
                    // Removal happens after enumeration so the collection is not modified while it
                    // is being iterated.
                    foreach (var key in keysToRemove)
                    {
                        // Removal is by name. Queued names come from the same collection being
                        // modified.
                        customProperties.Remove(key);
                    }
                }
                else if(settings.IsCleanCustomProperties == CleaningConditions.CleanAlways)
                {
                    // Names are logged before Clear. A null name is logged as an empty string.
                    foreach (var property in workbook.CustomDocumentProperties)
                    {
                        log.Add(property.Name ?? "");
                    }
                    workbook.CustomDocumentProperties.Clear();
                }


                // The save happens inside the using block, before the workbook is disposed. Save
                // exceptions propagate, so 1 is returned only after a completed save.
                workbook.Save(outputPath);
                return (1, log);
            }
        }
    }
}
