/*
 * Cleans presentations with Aspose.Slides. Each built-in property goes through PropertyCleaner
 * under its own setting. Custom properties are then removed conditionally or cleared all at once,
 * and the presentation is saved to outputPath in a format picked from the input extension. Names
 * of cleaned properties are collected in the returned log, and the returned count is always 1.
 */
#nullable enable

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using Aspose.Slides;
using Aspose.Slides.Export;
using Brateria.Enterprise.Activities.MetadataCleaning.Helpers;
using Brateria.Enterprise.Activities.MetadataCleaning.Settings;

namespace Brateria.Enterprise.Activities.MetadataCleaning.MetadataCleaners
{
    internal class PptMetadataCleaner
    {
        public (int count, ConcurrentBag<string> log) Clean(string filePath, string outputPath, MetadataCleaningSettings settings, List<string> removalPatterns, List<string> exclusionPatterns)
        {
            var log = new ConcurrentBag<string>();

            using var presentation = new Presentation(filePath);
            IDocumentProperties props = presentation.DocumentProperties;

            string cleaned;

            cleaned = PropertyCleaner.CleanProperty(nameof(IDocumentProperties.Title), props.Title, settings.IsCleanTitle, removalPatterns, exclusionPatterns, log);
            // The property is assigned only when the value changed, so untouched properties stay
            // exactly as read.
            if (cleaned != props.Title) props.Title = cleaned;

            cleaned = PropertyCleaner.CleanProperty(nameof(IDocumentProperties.Author), props.Author, settings.IsCleanAuthor, removalPatterns, exclusionPatterns, log);
            if (cleaned != props.Author) props.Author = cleaned;

            // LastSavedBy follows the author setting, so IsCleanAuthor governs both fields.
            cleaned = PropertyCleaner.CleanProperty(nameof(IDocumentProperties.LastSavedBy), props.LastSavedBy, settings.IsCleanAuthor, removalPatterns, exclusionPatterns, log);
            if (cleaned != props.LastSavedBy) props.LastSavedBy = cleaned;

            cleaned = PropertyCleaner.CleanProperty(nameof(IDocumentProperties.Subject), props.Subject, settings.IsCleanSubject, removalPatterns, exclusionPatterns, log);
            if (cleaned != props.Subject) props.Subject = cleaned;

            cleaned = PropertyCleaner.CleanProperty(nameof(IDocumentProperties.Keywords), props.Keywords, settings.IsCleanKeywords, removalPatterns, exclusionPatterns, log);
            if (cleaned != props.Keywords) props.Keywords = cleaned;

            cleaned = PropertyCleaner.CleanProperty(nameof(IDocumentProperties.Category), props.Category, settings.IsCleanCategory, removalPatterns, exclusionPatterns, log);
            if (cleaned != props.Category) props.Category = cleaned;

            cleaned = PropertyCleaner.CleanProperty(nameof(IDocumentProperties.Comments), props.Comments, settings.IsCleanComments, removalPatterns, exclusionPatterns, log);
            if (cleaned != props.Comments) props.Comments = cleaned;

            cleaned = PropertyCleaner.CleanProperty(nameof(IDocumentProperties.Company), props.Company, settings.IsCleanCompany, removalPatterns, exclusionPatterns, log);
            if (cleaned != props.Company) props.Company = cleaned;

            cleaned = PropertyCleaner.CleanProperty(nameof(IDocumentProperties.Manager), props.Manager, settings.IsCleanManager, removalPatterns, exclusionPatterns, log);
            if (cleaned != props.Manager) props.Manager = cleaned;

            if (settings.IsCleanCustomProperties == CleaningConditions.CleanConditionallyByRegex)
            {
                var count = props.CountOfCustomProperties;
                // Walks from the last index down because removing a property would shift the
                // indexes of those after it.
                for (var i = count - 1; i >= 0; i--)
                {
                    var name = props.GetCustomPropertyName(i);
                    // A failure reading or cleaning one property is swallowed, and the loop goes
                    // on with the next index.
                    try
                    {
                        props.GetCustomPropertyValue(name, out string value);
                        var val = PropertyCleaner.CleanProperty(name, value, CleaningConditions.CleanConditionallyByRegex, removalPatterns, exclusionPatterns, log);
                        // CleanProperty returns empty only for a non-blank value that hit a
                        // removal pattern, so this removes the property entirely rather than
                        // storing an empty string; excluded or unmatched values stay as they are.
                        if (val != value && string.IsNullOrEmpty(val))
                        {
                            props.RemoveCustomProperty(name);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            else if (settings.IsCleanCustomProperties == CleaningConditions.CleanAlways)
            {
                // Every name is logged, including those with empty values, before all custom
                // properties are cleared at once; a null name is logged as an empty string.
                var count = props.CountOfCustomProperties;
                for (var i = 0; i < count; i++)
                {
                    var name = props.GetCustomPropertyName(i);
                    log.Add(name ?? "");
                }
                props.ClearCustomProperties();
            }

            // The extension is compared lower-cased: .PPT saves as Ppt, .odp as Odp, and anything
            // else, including .pptx or .pps, as Pptx.
            var ext = Path.GetExtension(filePath).ToLowerInvariant();
            var saveFormat = ext switch
            {
                ".ppt" => SaveFormat.Ppt,
                ".odp" => SaveFormat.Odp,
                _ => SaveFormat.Pptx
            };

            presentation.Save(outputPath, saveFormat);
            return (1, log);
        }
    }
}
