/*
 * Turns reviewed workflow documents into classifier training data. ExecuteClassifierTraining walks
 * each export document and pairs it with its classified review selections or, if it has none, with
 * its own document types, except the one with a fixed id. It hands each pair to
 * ExportTrainingDocument. That method finds the matching review field through IsFieldMatch and,
 * depending on the field's locator, runs the ONNX export, writes a self-learning example, or
 * writes a plain text file with optional feedback JSON. Reviews for content match locators are
 * gathered in a dictionary that lives for one ExecuteClassifierTraining call and are applied once
 * per locator after every document is handled.
 */
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Activities.Extraction.Settings.Bert;
using Brateria.Enterprise.Activities.DocReview.Settings;
using Brateria.Enterprise.Activities.Routing.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Activities.Extraction.Helpers;
using System.Text.Json;
using System.Text;

namespace Brateria.Enterprise.Core.Trainers
{
    /// <summary>
    /// Keeps only the progress sink between calls; all other state is created per training run.
    /// </summary>
    internal class ClassificationTrainer
    {
        private readonly IProgress<ProgressMessage> _progress;

        public ClassificationTrainer(IProgress<ProgressMessage> progress) 
        {
            _progress = progress;
        }

        /// <summary>
        /// Creates training set from all classification documents order by types subfolders
        /// </summary>
        internal void ExecuteClassifierTraining(BaseDocumentProcess docProcess)
        {
            // The as cast yields null when the profile is not DocReviewSettings; no field can then
            // match, so nothing is exported.
            var docReviewSettings = ProfilesCollection.GetProfile(ProfilesCollection.DocReviewSettingsProfiles, docProcess.ConfigId, docProcess.ExternalActivitySettingsId) as DocReviewSettings;
            // Keyed by locator, so reviews from many documents for the same content match locator
            // are batched and applied once at the end.
            var adaptiveFeedback = new Dictionary<ContentMatchLocator, List<AdaptiveLexicalReviewFeedback>>();

            foreach (WorkflowDocument doc in docProcess.CurrentExportDocuments)
            {
                // Selections take precedence: a document with any selection never falls back to
                // its DocumentTypes, even when every selection is unclassified.
                if (doc.DocumentReviewTypeSelections.Any())
                {
                    foreach (var selection in doc.DocumentReviewTypeSelections.Where(p => !p.IsUnclassified))
                    {
                        // Assignable process types are searched first, then the document's own
                        // types; a selection whose type is in neither is skipped without a
                        // message.
                        var type = docProcess.AssignableDocumentTypes.FirstOrDefault(p => p.Id == selection.DocumentTypeId)
                            ?? doc.DocumentTypes.FirstOrDefault(p => p.Id == selection.DocumentTypeId);

                        if (type != null)
                            ExportTrainingDocument(docProcess, docReviewSettings, doc, type, selection, adaptiveFeedback);
                    }

                    continue;
                }

                // Without selections, each remaining type is exported with a null selection, so
                // IsFieldMatch skips its group and settings context check.
                foreach (var type in doc.DocumentTypes.Where(p => p.Id != new Guid("11111111-1111-1111-1111-111111111111")))
                    ExportTrainingDocument(docProcess, docReviewSettings, doc, type, null, adaptiveFeedback);
            }

            foreach (var (contentMatchLocator, reviews) in adaptiveFeedback)
            {
                // Only a positive duration is reported; zero means no progress message for that
                // locator.
                var duration = contentMatchLocator.ApplyAdaptiveFeedback(reviews);
                if (duration > TimeSpan.Zero)
                {
                    _progress.Report(new ProgressMessage(
                        $"Adaptive Content Match feedback: {reviews.Count} reviewed document(s) in {duration.TotalMilliseconds:F1} ms.",
                        docProcess.ProcessId));
                }
            }
        }

        /// <summary>
        /// Each early return before a locator-specific branch leaves the medium and selection
        /// markers set, so the document stays marked for a later run.
        /// </summary>
        private void ExportTrainingDocument(BaseDocumentProcess docProcess, DocReviewSettings settings, WorkflowDocument doc, DocumentType type, DocumentReviewTypeSelection? selection, Dictionary<ContentMatchLocator, List<AdaptiveLexicalReviewFeedback>> adaptiveFeedback)
        {
            var field = settings?.DocReviewFields.FirstOrDefault(p => IsFieldMatch(p, type, selection));
            // Only the first medium is read, so the document needs at least one.
            var medium = doc.Media[0];

            // Export must be requested by a marked medium, a marked selection or an always-train
            // field. For example, an unmarked medium, a null selection and IsTrainAlways false end
            // here.
            if (field == null || !(medium.IsMarkedforClassTrainer ||
                selection?.IsMarkedForClassTrainer == true ||
                field.IsTrainAlways))
                return;

            // A field without a locator, or with training locked, is skipped.
            if (field == null || field.Locator == null || field.IsLockTraining)
            {
                return;
            }

            if (field.Locator is OnnxClassifierLocator staticClassifier)
            {
                // The ONNX locator writes its own training data; only the markers are cleared
                // here.
                staticClassifier.ExportTraining(doc, type.Name, _progress, CancellationToken.None, docProcess.ProcessId, docProcess);
                medium.IsMarkedforClassTrainer = false;
                if (selection != null) selection.IsMarkedForClassTrainer = false;
                return;
            }

            // A ClassLocator with self-learning off does not enter here and falls through to the
            // plain text file export below.
            if (field.Locator is ClassLocator selfLearningLocator && selfLearningLocator.EnableSelfLearning)
            {
                // A selection's feedback source overrides the document-level one.
                var feedbackSource = selection?.FeedbackSource ?? doc.ClassificationFeedbackSource;
                if (feedbackSource == ClassificationFeedbackSource.Unknown &&
                    settings is { IsTrainingOnlyMode: true } && field.IsTrainAlways)
                {
                    // Training-only profiles exist to train this class, so an explicit
                    // trainer marker is sufficient provenance. Informational labels that
                    // are never assigned to a document continue to require human review.
                    feedbackSource = ClassificationFeedbackSource.Human;
                }

                // Examples of unknown provenance are dropped, and their markers stay set.
                if (feedbackSource == ClassificationFeedbackSource.Unknown)
                    return;

                var ocrResult = new OcrResultProvider(docProcess.ProcessId, _progress, CancellationToken.None)
                    .GetOrGenerateOcrResult(
                        doc,
                        selfLearningLocator.OcrSettingsId,
                        selfLearningLocator.OcrSettings,
                        selfLearningLocator.LocatorOcrType,
                        selfLearningLocator.UseFirstAvailableOcrResult,
                        docProcess);
                // Without OCR text there is nothing to learn from; a warning is reported and the
                // markers stay set.
                if (ocrResult == null)
                {
                    _progress.Report(new ProgressMessage(
                        "Reviewed document has no usable OCR/text result for training.",
                        docProcess.ProcessId,
                        ProgressTypes.Warning));
                    return;
                }

                // The text uses the locator's page-ignore rules, searchable pages and step, so it
                // matches what the locator sees at classification time.
                var text = new TextOptimizer
                {
                    AddPageSeparator = true,
                    PreserveOriginalPages = true,
                    Locator = selfLearningLocator.LocatorPageIgnore,
                    Progress = _progress
                }.OptimizeText(ocrResult, selfLearningLocator.Region.SearchablePages, selfLearningLocator.Region.Step);
                if (string.IsNullOrWhiteSpace(text))
                    return;

                var incomingFolder = ClassBuilderModelLayout.GetIncomingFolder(ProjectsCollection.ParseRelativePath(selfLearningLocator.ModelFolder, selfLearningLocator.ProjectId));
                // DocumentKey adds the classification settings id, or Guid.Empty without a
                // selection, so one document reviewed under two settings gives two keys.
                // OriginalText covers all pages ("1-N") with no page-ignore locator. Prediction
                // prefers the selection's decision, else the last result from this locator.
                ClassificationTrainingExample.Export(incomingFolder, new ClassificationTrainingExample
                {
                    DocumentKey = $"{doc.DocumentId}:{selection?.ClassificationSettingsId ?? Guid.Empty}",
                    GroupKey = doc.ParentDocumentId?.ToString(),
                    Label = type.Name,
                    Text = text,
                    InputRecipeVersion = selfLearningLocator.GetInputRecipeVersion(),
                    OriginalText = new TextOptimizer { AddPageSeparator = true, PreserveOriginalPages = true }.OptimizeText(ocrResult, "1-N", 1),
                    Source = feedbackSource,
                    IndependentLabelReview = selection?.IsIndependentLabelReview ?? doc.IsIndependentClassificationReview,
                    Prediction = selection?.ClassificationDecision ?? medium.ClassifierResults?.LastOrDefault(result =>
                        result.LocatorId == selfLearningLocator.Id)?.Decision
                });
                medium.IsMarkedforClassTrainer = false;
                if (selection != null) selection.IsMarkedForClassTrainer = false;
                return;
            }

            // In this path the markers are cleared before any check below, including the early
            // returns for unsupported locator types.
            medium.IsMarkedforClassTrainer = false;
            if (selection != null) selection.IsMarkedForClassTrainer = false;

            // First() needs at least one OCR result on the medium.
            var ocrResultLegacy = medium.OcrResults.First();

            if (field.Locator is ContentMatchLocator lexicalLocator)
            {
                // The list is created the first time a locator is seen and shared by all later
                // documents for it.
                if (!adaptiveFeedback.TryGetValue(lexicalLocator, out var reviewed))
                {
                    reviewed = [];
                    adaptiveFeedback.Add(lexicalLocator, reviewed);
                }

                reviewed.Add(new AdaptiveLexicalReviewFeedback(doc, ocrResultLegacy, type.Name));

                // A content match locator feeds the file export only when its inner classifier is
                // a ClassLocator.
                if (lexicalLocator.ClassifierLocator is not ClassLocator)
                    return;
            }
            else if (field.Locator is not ClassLocator)
                return;

            // Both casts rest on the type checks above.
            var classLocator = field.Locator is ContentMatchLocator contentMatchLocator
                ? (ClassLocator)contentMatchLocator.ClassifierLocator
                : (ClassLocator)field.Locator;

            // Training files are grouped into one subfolder per document type name.
            var baseModelTrainingDirectory = Path.Combine(classLocator.ModelTrainingFolder, type.Name);

            if (!Directory.Exists(baseModelTrainingDirectory))
            {
                Directory.CreateDirectory(baseModelTrainingDirectory);
            }

            // A new GUID names each file, so repeated exports of one document add files instead of
            // replacing one.
            var id = Guid.NewGuid();
            var baseModelTrainingFile = Path.Combine(baseModelTrainingDirectory, id.ToString() + ".txt");

            _progress.Report(new ProgressMessage($"Classifier training export: doc '{medium.FileName}' to '{baseModelTrainingFile}'", docProcess.ProcessId));
            // Progress goes to the optimizer only when the field's locator is itself a
            // ClassLocator, not when it is reached through a content match locator; the step is
            // fixed at 1.
            var trainingText = new TextOptimizer
            {
                AddPageSeparator = true,
                Locator = classLocator.LocatorPageIgnore,
                Progress = field.Locator is ClassLocator ? _progress : null
            }.OptimizeText(ocrResultLegacy, classLocator.Region.SearchablePages, 1);

            if (File.Exists(baseModelTrainingFile))
            {
                File.Delete(baseModelTrainingFile);
            }

            File.WriteAllText(baseModelTrainingFile, trainingText, Encoding.UTF8);

            // The highest-confidence result from either the field's locator or the inner class
            // locator is taken as the accepted one.
            var acceptedResult = medium.ClassifierResults?
                .Where(result => result.LocatorId == field.Locator.Id || result.LocatorId == classLocator.Id)
                .OrderByDescending(result => result.Confidence)
                .FirstOrDefault();

            // Feedback is written only with a class name and a finite confidence, since NaN or
            // infinity cannot be clamped into a meaningful score.
            if (acceptedResult != null &&
                !string.IsNullOrWhiteSpace(acceptedResult.DocumentType) &&
                double.IsFinite(acceptedResult.Confidence))
            {
                var feedbackFile = baseModelTrainingFile + ".feedback.json";
                var temporaryFeedbackFile = feedbackFile + ".tmp";
                // Confidence is read on a 0–100 scale and mapped to 0–1. For example, 87.5 becomes
                // 0.875, 140 becomes 1 and -5 becomes 0. The label match ignores case.
                var feedback = new
                {
                    schema_version = 1,
                    accepted_class = acceptedResult.DocumentType,
                    current_confidence = Math.Clamp(
                        acceptedResult.Confidence / 100d,
                        0d,
                        1d),
                    matches_training_label = acceptedResult.DocumentType
                        .Equals(type.Name, StringComparison.OrdinalIgnoreCase)
                };
                // The JSON, UTF-8 without a byte order mark, goes to a .tmp file first; the move
                // with overwrite then replaces the .feedback.json in one step.
                File.WriteAllText(
                    temporaryFeedbackFile,
                    JsonSerializer.Serialize(feedback),
                    new UTF8Encoding(false));
                File.Move(temporaryFeedbackFile, feedbackFile, overwrite: true);
            }
        }

        /// <summary>
        /// With a selection, the field's context must fit first. A field with neither a group nor a
        /// settings id fits any selection, otherwise its group or its settings id must equal the
        /// selection's. The type then matches by id when the field has one, else by name.
        /// </summary>
        private static bool IsFieldMatch(DocReviewField field, DocumentType type, DocumentReviewTypeSelection? selection)
        {
            if (selection != null)
            {
                var contextMatches = (field.GroupId == Guid.Empty && field.ClassificationSettingsId == Guid.Empty)
                    || field.GroupId == selection.GroupId
                    || field.ClassificationSettingsId == selection.ClassificationSettingsId;
                if (!contextMatches)
                    return false;
            }

            if (field.DocumentTypeId != Guid.Empty)
                return field.DocumentTypeId == type.Id;

            // Only the last segment after '>' is compared, trimmed and ignoring case. For example,
            // a field named "Invoices > Credit Note" matches the type "credit note".
            return field.Name.Split('>').Last().Trim().Equals(type.Name, StringComparison.OrdinalIgnoreCase);
        }
    }
}
