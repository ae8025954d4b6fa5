/*
 * Bundles a workflow document, its OCR result and the correct label into one immutable value.
 */
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators;

public sealed record AdaptiveLexicalReviewFeedback(WorkflowDocument Document, OcrResult OcrResult, string CorrectLabel);
