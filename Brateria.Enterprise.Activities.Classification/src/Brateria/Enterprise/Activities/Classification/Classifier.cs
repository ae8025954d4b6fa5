/*
 * Classifies each current export document of a process by running the configured classification
 * patterns. It records the matched document types and one review selection per classification on
 * the document, then runs class-specific extraction and validation for every assigned type.
 * Execute is the entry point: it registers the settings id and assignable types on the process,
 * synchronizes the catalogs of the distinct class locators, classifies documents one by one, and
 * only after all are classified runs extraction and validation. ApplyClassificationResult and its
 * helpers keep each document's type list consistent, with Unclassified present only when no other
 * type remains. GetMappedFields decides which fields a type contributes, merging ancestor fields
 * for selection-list types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using Brateria.Enterprise.Common.Helpers;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Activities.Extraction;
using Brateria.Enterprise.Activities.Classification.Settings;
using Brateria.Enterprise.Activities.Classification.Settings.ClassificationType;
using Brateria.Enterprise.Activities.Validation;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.SelectionListModel;
using Brateria.Enterprise.Scripting.Objects;

namespace Brateria.Enterprise.Activities.Classification
{
    public class Classifier : IActivity, IDisposable
    {
        /// <summary>
        /// Progress sink, process id and cancellation token are passed on to the patterns, the
        /// Extractor and the Validator created during Execute.
        /// </summary>
        private readonly IProgress<ProgressMessage> _progress;
        private readonly int _processId;
        private readonly CancellationToken _ct;

        private List<ClassLocator> _executedClassifiers;

        public Classifier(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
        {
            _progress = progress;
            _processId = processId;
            _ct = ct;
        }

        public bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop)
        {
            var matchFound = false;
            // The profile must be a ClassificationSettings; its Id identifies this classification
            // in the process and in the document's review selections.
            var settings = baseSettings as ClassificationSettings;

            docProcess.ProcessedClassificationIds.Add(settings.Id);
            _executedClassifiers = [];

            PopulateAssignableDocTypes(docProcess, settings);

            // Ensure any classifier catalogs are initialized before classification starts.
            foreach (var locator in EnumerateClassifierPatterns(settings.Patterns)
                .Select(pattern => pattern.Locator)
                .OfType<ClassLocator>()
                .Distinct())
            {
                // Nested patterns are reached through EnumerateClassifierPatterns, and Distinct
                // means a locator shared by several patterns is synchronized only once.
                locator.SynchronizeCatalog(settings.Id, settings.DocumentTypesAll);
            }

            var documents = docProcess.CurrentExportDocuments;
            var allDocTypes = settings.DocumentTypesAll;

            foreach (var doc in documents)
            {
                // This check sits outside the try block, so a multi-media document always aborts
                // the whole run, even when the workflow ignores error documents.
                if (doc.Media.Count > 1)
                {
                    throw new Exception("Classification is not supported for documents with multiple media. Please merge media first.");
                }

                try
                {
                    // Reset per document so one document's match never counts for the next.
                    matchFound = false;

                    var classificationResults = new List<ClassificationTypeResult>();

                    foreach (var media in doc.Media)
                    {
                        // currently only one media object will be kept per doc
                        _progress.Report(new ProgressMessage("Classifying document: " + Path.GetFileName(media.FileName), _processId, ProgressTypes.Normal));

                        // Patterns run in order. A pattern whose last result is optional lets
                        // later patterns add results, while a non-optional last result ends the
                        // search.
                        foreach (var pattern in settings.Patterns)
                        {
                            var res = pattern.GetClassificationResult(doc, _progress, _ct, settings.ProjectId, docProcess, allDocTypes);

                            if (res.Any())
                            {
                                // Confidence is scaled to a percentage, and values already on a
                                // 0–100 scale are scaled back. For example, 0.87 gives 87, while
                                // 87 gives 8700, which divided by 100 is 87. The value reflects
                                // the last pattern that returned results.
                                doc.ClassificationConf = res.Max(p => (int)(p.Confidence * 100));
                                if (doc.ClassificationConf > 100)
                                {
                                    doc.ClassificationConf /= 100;
                                }

                                classificationResults.AddRange(res);

                                if (!res.Last().IsOptionalResult)
                                {
                                    break;
                                }
                            }
                        }

                        var allTypes = settings.DocumentTypesAll;

                        if (classificationResults.Any())
                        {
                            // First throws when a result names a type id missing from
                            // DocumentTypesAll, and that exception is handled by the catch below.
                            var matchedTypes = classificationResults.Select(p => allTypes.First(q => q.Id == p.DocumentTypeId)).ToList();
                            ApplyClassificationResult(doc, settings, matchedTypes, doc.ClassificationConf);
                            matchFound = true;

                            // With only one media per document, either break ends the media loop;
                            // AllowMultipleMatches matters mainly inside
                            // ApplyClassificationResult.
                            if (!settings.AllowMultipleMatches)
                            {
                                break;
                            }
                        }

                        if (matchFound)
                        {
                            break;
                        }
                    }

                    if (!matchFound)
                    {
                        // With no match, the document gets Unclassified at confidence 0, and its
                        // review selection records Unclassified too.
                        ApplyClassificationResult(doc, settings, [new DocumentType("Unclassified")], 0);
                        _progress.Report(new ProgressMessage("Result: No match found", _processId, ProgressTypes.Normal));
                    }
                    else
                    {
                        _progress.Report(new ProgressMessage("Result: " + string.Join("|", doc.DocumentTypes.Select(p => p.Name)), _processId, ProgressTypes.Normal));
                    }
                }
                catch (Exception ex)
                {
                    // A failing document is marked as Error and skipped only when the workflow
                    // ignores error documents and the process has at least one other document; a
                    // sole document's failure is rethrown.
                    if (docProcess.ISelectedWorkflow?.IgnoreErrorDocuments ?? false)
                    {
                        if (docProcess.AllExportDocuments.Any(p => p != doc))
                        {
                            doc.DocumentState.State = DocumentState.DocumentStates.Error;
                            doc.DocumentState.Note = ex.Message;
                            _progress.Report(new ProgressMessage("Error processing file: " + doc.Media[0].FileName + ". File will be ignored from further processing. Message: " + ex.Message,
                                                                 docProcess.ProcessId, ProgressTypes.Error));
                        }
                        else
                        {
                            throw;
                        }
                    }
                    else
                    {
                        throw;
                    }
                }
            }

            // The position counter runs across all documents and all their types, starting at 1.
            var pos = 1;

            foreach (var doc in documents)
            {
                foreach (var docType in doc.DocumentTypes)
                {
                    // A fresh settings object is built for each type, holding only the fields that
                    // GetMappedFields returns for that type.
                    var sett = new ExtractionSettings();

                    var mappedFields = GetMappedFields(settings, docType);
                    sett.ExtractionFields.AddRange(mappedFields.Select(p => p.ExtractionField));
                    
                    // class extraction only, no need to repopulate other fields
                    var ext = new Extractor(_progress, _processId, _ct)
                    {
                        IgnoreScripts = true
                    };
                    ext.ExecuteClassExtraction(doc, docProcess, sett, pop, pos++);
                    
                    // apply next validations
                    var val = new ValidationSettings
                    {
                        InvalidValidationAction = InvalidValidationActions.SendToError
                    };

                    // Mapped fields without a validation field take part in extraction only.
                    foreach (var valField in mappedFields)
                    {
                        if (valField.ValidationField != null)
                        {
                            val.DocumentValFields.Add(valField.ValidationField as ValidationField);
                        }
                    }

                    var valid = new Validator(_progress, _processId, _ct);
                    // Invalid values send the document to Error, as set by InvalidValidationAction
                    // above.
                    valid.ValidateFields(val, doc.ExtractionResults, doc, val.DocumentValFields, false, docProcess);
                }
            }

            // Always returns true; failures surface only as exceptions.
            return true;
        }

        private static List<DocumentTypeField> GetMappedFields(ClassificationSettings settings, DocumentType assignedType)
        {
            // Build the effective fields of a selection list type by walking the parent chain
            // instead of expecting the leaf type itself to carry them.
            var allTypes = settings.DocumentTypes.Concat(settings.DocumentTypesAll).ToList();
            var lineage = new List<DocumentType>();

            var current = assignedType;
            while (current != null)
            {
                lineage.Add(current);
                // The walk stops at an empty ParentId or at a parent id that neither type list
                // contains.
                current = current.ParentId == Guid.Empty
                    ? null
                    : allTypes.FirstOrDefault(type => type.Id == current.ParentId);
            }

            // The name check covers the assigned type and all its ancestors; types outside a
            // selection list keep their own field list unchanged.
            if (!lineage.Any(type => type.Name.StartsWith("__SELECTIONLIST_ROOT__.", StringComparison.OrdinalIgnoreCase)))
            {
                return assignedType.DocumentTypeFields;
            }

            // Nearest type wins on a case-insensitive name clash. For example, a leaf with
            // "Amount" and a parent with "amount" and "Date" give the leaf's Amount plus Date.
            return lineage
                .SelectMany(type => type.DocumentTypeFields)
                .GroupBy(field => field.Name, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList();
        }

        /// <summary>
        /// Makes the classification's types available on the process and copies fields from the
        /// currently assigned types onto each of them.
        /// </summary>
        private void PopulateAssignableDocTypes(IDocumentProcess docProcess, ClassificationSettings settings)
        {
            foreach (var docType in settings.DocumentTypesAll)
            {
                // Types are deduplicated by case-insensitive name, so a same-named type already
                // present is kept in place of this one.
                if (!docProcess.AssignableDocumentTypes.Any(p => p.Name.Equals(docType.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    docProcess.AssignableDocumentTypes.Add(docType);
                }

                foreach (var assType in docProcess.CurrentAssignedDocumentTypes)
                {
                    var mf = docProcess.AssignableDocumentTypes.FirstOrDefault(p => p.Id.Equals(assType.Id));

                    if (mf != null)
                    {
                        foreach (var field in mf.AssignedFields)
                        {
                            // Fields are copied only when no field of the same name exists, so the
                            // type's own fields take precedence.
                            if (!docType.AssignedFields.Any(p => p.Name.Equals(field.Name, StringComparison.InvariantCultureIgnoreCase)))
                            {
                                docType.AssignedFields.Add(field);
                            }
                        }
                    }
                }
            }
        }

        private static void ApplyClassificationResult(WorkflowDocument doc, ClassificationSettings settings, List<DocumentType> matchedTypes, int confidence)
        {
            // Review selections from any classification count here, while previousTypeIds holds
            // only the types this classification chose before.
            var keepPreviousReviewTypes = doc.DocumentReviewTypeSelections.Any();
            var previousTypeIds = doc.DocumentReviewTypeSelections
                .Where(p => IsSelectionForClassification(p, settings.Id))
                .Select(p => p.DocumentTypeId)
                .ToHashSet();

            // Both branches keep types assigned by other classifications and drop only
            // Unclassified and this classification's earlier picks, so re-running replaces its own
            // result.
            if (settings.AllowMultipleMatches)
            {
                RemoveUnclassified(doc);
                RemovePreviousTypesForClassification(doc, previousTypeIds);
            }
            else if (keepPreviousReviewTypes)
            {
                RemoveUnclassified(doc);
                RemovePreviousTypesForClassification(doc, previousTypeIds);
            }
            else
            {
                // A first classification with single matches starts from an empty type list.
                doc.DocumentTypes.Clear();
            }

            // The first matched type is the one recorded in the review selection, even when
            // several types are added.
            var resultType = matchedTypes.FirstOrDefault() ?? new DocumentType("Unclassified");

            // Duplicates by Id are skipped, and Unclassified is never added here;
            // NormalizeDocumentTypes supplies it when needed.
            foreach (var matchedType in matchedTypes.Where(p => !IsUnclassified(p)))
            {
                if (!doc.DocumentTypes.Any(p => p.Id == matchedType.Id))
                {
                    doc.DocumentTypes.Add(matchedType);
                }
            }

            NormalizeDocumentTypes(doc);
            UpsertDocumentReviewSelection(doc, settings, resultType, confidence);
        }

        private static bool IsSelectionForClassification(DocumentReviewTypeSelection selection, Guid classificationSettingsId)
        {
            // A selection belongs to a classification when either its settings id or its group id
            // equals the classification's id.
            return selection.ClassificationSettingsId == classificationSettingsId || selection.GroupId == classificationSettingsId;
        }

        private static void RemovePreviousTypesForClassification(WorkflowDocument doc, HashSet<Guid> previousTypeIds)
        {
            if (!previousTypeIds.Any())
            {
                return;
            }

            // Removal matches by Id only, so a same-named type with another Id stays.
            doc.DocumentTypes.RemoveAll(p => previousTypeIds.Contains(p.Id));
        }

        private static void RemoveUnclassified(WorkflowDocument doc)
        {
            // Matches by the fixed GUID or by the name, case-insensitively.
            doc.DocumentTypes.RemoveAll(p => p.Id == Guid.Parse("11111111-1111-1111-1111-111111111111") || 
                                             p.Name.Equals("Unclassified", StringComparison.OrdinalIgnoreCase));
        }

        private static void NormalizeDocumentTypes(WorkflowDocument doc)
        {
            // Keeps the invariant that the list is never empty and that Unclassified never sits
            // beside another type.
            if (doc.DocumentTypes.Any(p => !IsUnclassified(p)))
            {
                RemoveUnclassified(doc);
            }

            if (!doc.DocumentTypes.Any())
            {
                doc.DocumentTypes.Add(new DocumentType("Unclassified"));
            }
        }

        private static bool IsUnclassified(DocumentType documentType)
        {
            return documentType.Id == Guid.Parse("11111111-1111-1111-1111-111111111111") ||
                   documentType.Name.Equals("Unclassified", StringComparison.OrdinalIgnoreCase);
        }

        private static IEnumerable<ClassificationTypeClassifier> EnumerateClassifierPatterns(IEnumerable<ClassificationPattern> patterns)
        {
            // Depth-first, each parent before its children; null child lists count as empty.
            // Results are produced lazily.
            foreach (var pattern in patterns)
            {
                if (pattern.ClassificationTypeObject is ClassificationTypeClassifier classifierPattern)
                {
                    yield return classifierPattern;
                }

                foreach (var child in EnumerateClassifierPatterns(pattern.Patterns ?? []))
                {
                    yield return child;
                }
            }
        }

        private static void UpsertDocumentReviewSelection(WorkflowDocument doc, ClassificationSettings settings, DocumentType documentType, int confidence)
        {
            // Each classification keeps at most one selection, which is updated in place when
            // present.
            var selection = doc.DocumentReviewTypeSelections.FirstOrDefault(p => IsSelectionForClassification(p, settings.Id));
            if (selection == null)
            {
                selection = new DocumentReviewTypeSelection();
                doc.DocumentReviewTypeSelections.Add(selection);
            }

            var classifierPatterns = EnumerateClassifierPatterns(settings.Patterns).ToArray();
            var locatorIds = classifierPatterns.Select(pattern => pattern.LocatorId).ToHashSet();
            // The decision comes from the last classifier result, across all media, whose locator
            // belongs to this classification's classifier patterns. It is null when there is none,
            // which replaces any earlier decision.
            selection.ClassificationDecision = doc.Media
                .SelectMany(m => m.ClassifierResults ?? [])
                .Where(result => locatorIds.Contains(result.LocatorId))
                .LastOrDefault()?.Decision;

            if (selection.ClassificationDecision != null)
            {
                selection.ClassificationDecision.ClassificationSettingsId = settings.Id;
            }

            // When any class locator learns by itself, the selection is marked as human feedback
            // and both review flags are cleared.
            if (classifierPatterns.Any(pattern => pattern.Locator is ClassLocator classLocator && classLocator.EnableSelfLearning))
            {
                selection.FeedbackSource = ClassificationFeedbackSource.Human;
                selection.IsIndependentLabelReview = false;
                selection.IsMarkedForClassTrainer = false;
            }

            selection.GroupId = settings.Id;
            selection.GroupName = settings.Name;
            selection.ClassificationSettingsId = settings.Id;
            selection.DocumentTypeId = documentType.Id;
            selection.DocumentTypeName = documentType.Name;
            selection.DocumentTypeDisplayName = documentType.DisplayName;
            selection.ClassificationConf = confidence;
            // Every new result resets the review state: not yet confirmed, valid and without an
            // error description.
            selection.IsDocReviewConfirmed = null;
            selection.IsDocReviewValid = true;
            selection.DocReviewErrDesc = null;
        }

        /// <summary>
        /// The class holds nothing to release, so Dispose does nothing.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
