/*
 * Cleans Word documents with Aspose.Words. Each built-in property goes through PropertyCleaner
 * under its own setting, and custom properties are removed by pattern or cleared all at once. The
 * document is saved to outputPath, and its page count and the log of cleaned property names are
 * returned.
 */
#nullable enable

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Aspose.Words;
using Brateria.Enterprise.Activities.MetadataCleaning.Helpers;
using Brateria.Enterprise.Activities.MetadataCleaning.Settings;

namespace Brateria.Enterprise.Activities.MetadataCleaning.MetadataCleaners
{
    internal class WordMetadataCleaner
    {
        public (int count, ConcurrentBag<string> log) Clean(string filePath, string outputPath, MetadataCleaningSettings settings, List<string> removalPatterns, List<string> exclusionPatterns)
        {
            var log = new ConcurrentBag<string>();
            var doc = new Document(filePath);
            var builtIn = doc.BuiltInDocumentProperties;

            string cleaned;

            cleaned = PropertyCleaner.CleanProperty(nameof(builtIn.Title), builtIn.Title, settings.IsCleanTitle, removalPatterns, exclusionPatterns, log);
            // Assigning only on change leaves untouched properties exactly as read.
            if (cleaned != builtIn.Title) builtIn.Title = cleaned;

            cleaned = PropertyCleaner.CleanProperty(nameof(builtIn.Author), builtIn.Author, settings.IsCleanAuthor, removalPatterns, exclusionPatterns, log);
            if (cleaned != builtIn.Author) builtIn.Author = cleaned;

            // LastSavedBy uses the author setting, so IsCleanAuthor governs both fields.
            cleaned = PropertyCleaner.CleanProperty(nameof(builtIn.LastSavedBy), builtIn.LastSavedBy, settings.IsCleanAuthor, removalPatterns, exclusionPatterns, log);
            if (cleaned != builtIn.LastSavedBy) builtIn.LastSavedBy = cleaned;

            // TitlesOfParts is emptied only for CleanAlways on the title, not in the conditional
            // mode, and this is not logged.
            if (settings.IsCleanTitle == CleaningConditions.CleanAlways)
                builtIn.TitlesOfParts = Array.Empty<string>();

            cleaned = PropertyCleaner.CleanProperty(nameof(builtIn.Subject), builtIn.Subject, settings.IsCleanSubject, removalPatterns, exclusionPatterns, log);
            if (cleaned != builtIn.Subject) builtIn.Subject = cleaned;

            cleaned = PropertyCleaner.CleanProperty(nameof(builtIn.Keywords), builtIn.Keywords, settings.IsCleanKeywords, removalPatterns, exclusionPatterns, log);
            if (cleaned != builtIn.Keywords) builtIn.Keywords = cleaned;

            cleaned = PropertyCleaner.CleanProperty(nameof(builtIn.Category), builtIn.Category, settings.IsCleanCategory, removalPatterns, exclusionPatterns, log);
            if (cleaned != builtIn.Category) builtIn.Category = cleaned;

            cleaned = PropertyCleaner.CleanProperty(nameof(builtIn.Comments), builtIn.Comments, settings.IsCleanComments, removalPatterns, exclusionPatterns, log);
            if (cleaned != builtIn.Comments) builtIn.Comments = cleaned;

            cleaned = PropertyCleaner.CleanProperty(nameof(builtIn.Company), builtIn.Company, settings.IsCleanCompany, removalPatterns, exclusionPatterns, log);
            if (cleaned != builtIn.Company) builtIn.Company = cleaned;

            cleaned = PropertyCleaner.CleanProperty(nameof(builtIn.Manager), builtIn.Manager, settings.IsCleanManager, removalPatterns, exclusionPatterns, log);
            if (cleaned != builtIn.Manager) builtIn.Manager = cleaned;

            if (settings.IsCleanCustomProperties == CleaningConditions.CleanConditionallyByRegex)
            {
                var customProps = doc.CustomDocumentProperties;
                // ToArray takes a snapshot first, so removing properties does not disturb the
                // enumeration. Only string values are examined, so numeric, date or boolean custom
                // properties are kept.
                foreach (var prop in customProps.ToArray())
                {
                    if (prop.Value is string value)
                    {
                        var val = PropertyCleaner.CleanProperty(prop.Name, value, CleaningConditions.CleanConditionallyByRegex, removalPatterns, exclusionPatterns, log);
                        // CleanProperty returns empty only for a non-blank value that hit a
                        // removal pattern, so a matching property is removed entirely instead of
                        // being left empty.
                        if (val != value && string.IsNullOrEmpty(val))
                            customProps.Remove(prop.Name);
                    }
                }
            }
            else if (settings.IsCleanCustomProperties == CleaningConditions.CleanAlways)
            {
                // Every custom property's name is logged, whatever its value type, before Clear
                // removes them all.
                foreach (var prop in doc.CustomDocumentProperties)
                {
                    log.Add(prop.Name ?? "");
                }
                doc.CustomDocumentProperties.Clear();
            }

            doc.Save(outputPath);
            // PageCount is read after saving, from the cleaned document.
            return (doc.PageCount, log);
        }
    }
}
