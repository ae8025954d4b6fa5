/*
 * Decides whether a classifier result satisfies one classification rule and, if so, which document
 * type it maps to. The predicted name passes a confidence check, optional formatting, then either
 * the rule's validation step or a case-insensitive lookup among the given types.
 */
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.Interfaces;
using ExtractionResult = Brateria.Enterprise.Activities.Extraction.Settings.ExtractionResult;

namespace Brateria.Enterprise.Activities.Classification.Settings;

internal static class BertClassificationCondition
{
    internal static (bool Matched, List<DocumentType>? Types) Evaluate(IClassifierDecisionResult result, ClassificationType.ClassificationTypeClassifier rule, WorkflowDocument doc, IDocumentProcess process, List<DocumentType> types, IProgress<ProgressMessage> progress, CancellationToken ct)
    {
        // Unconfident results and percentages that are NaN, infinite or outside 0–100 never match.
        if (!result.IsConfident || !double.IsFinite(result.ConfidencePercent) || result.ConfidencePercent < 0 || result.ConfidencePercent > 100)
        {
            return (false, null);
        }

        var name = result.Type;
        if (rule.Formatter is not null)
        {
            try
            {
                name = rule.Formatter.FormatValue(name, null, null, ct, SrcApplications.ClassificationActivity);
            }
            catch (Exception)
            {
                // A formatter exception means no match instead of propagating.
                return (false, null);
            }
        }

        if (rule.ValidationRule is not null)
        {
            var extraction = new ExtractionResult { Value = name };
            var validationResult = rule.ValidationRule.Execute(doc, extraction, process.ProcessId, progress, ct, SrcApplications.ClassificationActivity, process, null);
            // With a validation rule, its outcome alone decides the match; MinConfidence and the
            // type lookup are skipped, and no types are returned.
            return (validationResult.IsValidAny, null);
        }

        if (result.ConfidencePercent < rule.MinConfidence)
        {
            return (false, null);
        }

        // For example, "invoice" matches a type named "Invoice"; the first such type wins.
        var docType = types.FirstOrDefault(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

        if (docType is not null)
        {
            return (true, [docType]);
        }

        return (false, null);
    }
}
