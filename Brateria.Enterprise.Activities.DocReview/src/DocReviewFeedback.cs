/*
 * Static helpers that move documents and their per-type selections through review. When a document
 * has any type selections, each step works on those selections and leaves the document-level
 * fields alone; otherwise it works on the document itself. InitializeAudit draws an audit sample
 * at most once per policy version. Confirm sets the confirmation flag and, when reviewed training
 * data is collected, records the feedback source and trainer mark, then calls ValidateDoc.
 * ConfirmBatch requires every document to pass ValidateDoc, then confirms the items that still
 * have no feedback source as random spot checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Brateria.Enterprise.Activities.DocReview.Settings;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Activities.DocReview;

/// <summary>
/// Central DocReview review state transitions.
/// </summary>
public static class DocReviewFeedback
{
    public static void InitializeAudit(WorkflowDocument document, DocReviewSettings settings)
    {
        // Sampling happens only when the model review policy is on and training-only mode is off.
        if (!settings.UseModelReviewPolicy || settings.IsTrainingOnlyMode) return;

        if (document.DocumentReviewTypeSelections.Count > 0)
        {
            foreach (DocumentReviewTypeSelection selection in document.DocumentReviewTypeSelections)
            {
                ClassificationDecision decision = DocReviewSettings.GetDecision(document, selection);
                // A selection is skipped when there is no auto-acceptable decision, or when it was
                // already sampled under this policy version, so a new policy version triggers a
                // fresh draw.
                if (decision?.CanAutoAccept != true || selection.AuditPolicyVersion == decision.PolicyVersion) continue;

                // GetInt32(100) returns 0 to 99, so with AuditSamplePercent 10 the values 0 to 9
                // select it, about one in ten; 0 never selects and 100 always does.
                selection.IsAuditSelected = RandomNumberGenerator.GetInt32(100) < settings.AuditSamplePercent;
                selection.AuditPolicyVersion = decision.PolicyVersion;
            }
        }
        else
        {
            ClassificationDecision decision = DocReviewSettings.GetDecision(document);
            // Document-level sampling follows the same version rule, stored in the document's own
            // audit fields.
            if (decision?.CanAutoAccept != true || document.ClassificationAuditPolicyVersion == decision.PolicyVersion) return;

            document.IsClassificationAuditSelected = RandomNumberGenerator.GetInt32(100) < settings.AuditSamplePercent;
            document.ClassificationAuditPolicyVersion = decision.PolicyVersion;
        }
    }

    public static WorkflowDocument FirstInvalid(IEnumerable<WorkflowDocument> documents, DocReviewSettings settings)
    {
        return documents.FirstOrDefault(document => !settings.ValidateDoc(document));
    }

    /// <summary>
    /// Confirms a document or document-review type and, when reviewed training
    /// data is collected, marks it for the class trainer.
    /// </summary>
    public static void Confirm(WorkflowDocument document, DocReviewSettings settings, DocumentReviewTypeSelection selection = null,
        ClassificationFeedbackSource source = ClassificationFeedbackSource.ManualReview)
    {
        // Only ManualReview and BlindAudit count as independent, and |= keeps the flag true even
        // if a later RandomSpotCheck confirmation follows.
        bool independent = source is ClassificationFeedbackSource.ManualReview or ClassificationFeedbackSource.BlindAudit;
        if (selection != null)
        {
            selection.IsDocReviewConfirmed = true;
            // Unclassified selections are confirmed but never marked for training.
            if (settings.CollectReviewedTrainingData && !selection.IsUnclassified)
            {
                selection.FeedbackSource = source;
                selection.IsIndependentLabelReview |= independent;
                selection.IsMarkedForClassTrainer = true;
            }
        }
        else
        {
            document.IsDocReviewConfirmed = true;
            if (settings.CollectReviewedTrainingData)
            {
                document.ClassificationFeedbackSource = source;
                document.IsIndependentClassificationReview |= independent;
                // Only the first media item carries the trainer mark, so a document without media
                // is confirmed unmarked.
                if (document.Media.Count > 0) document.Media[0].IsMarkedforClassTrainer = true;
            }
        }
        settings.ValidateDoc(document);
    }

    /// <summary>
    /// Every remaining DocReview-owned confirmation is marked as
    /// random-spot-check feedback.
    /// </summary>
    public static void ConfirmBatch(IEnumerable<WorkflowDocument> documents, DocReviewSettings settings)
    {
        // Without reviewed training data collection the batch call validates and confirms nothing.
        if (!settings.CollectReviewedTrainingData) return;

        // The array is built once, so validation and confirmation walk the same documents.
        WorkflowDocument[] loaded = documents.ToArray();
        // All documents are validated before any is confirmed, so one failing document stops the
        // whole batch before any changes are made.
        if (loaded.Any(document => !settings.ValidateDoc(document)))
            throw new InvalidOperationException("Cannot confirm a batch with documents that still require review.");

        foreach (WorkflowDocument document in loaded)
        {
            if (document.DocumentReviewTypeSelections.Count > 0)
            {
                // Only items whose source is still Unknown are confirmed, so earlier ManualReview
                // or BlindAudit sources are kept.
                foreach (DocumentReviewTypeSelection selection in document.DocumentReviewTypeSelections.Where(selection => !selection.IsUnclassified))
                    if (selection.FeedbackSource == ClassificationFeedbackSource.Unknown)
                        Confirm(document, settings, selection, ClassificationFeedbackSource.RandomSpotCheck);
            }
            else if (document.ClassificationFeedbackSource == ClassificationFeedbackSource.Unknown)
            {
                Confirm(document, settings, source: ClassificationFeedbackSource.RandomSpotCheck);
            }
        }
    }
}
