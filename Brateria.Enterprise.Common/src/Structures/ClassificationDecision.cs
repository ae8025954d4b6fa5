using System;

namespace Brateria.Enterprise.Common.Structures
{
    public enum ClassificationDecisionStatus
    {
        Accepted = 0,
        /// <summary>The locator did not classify the document (skipped).</summary>
        Disabled = 1,
        /// <summary>No active model.</summary>
        ReviewRequired = 2,
        /// <summary>No OCR result or no usable text.</summary>
        MissingEvidence = 3,
        Failed = 4
    }

    /// <summary>
    /// The risk certificate of a label, as the review policy (review-policy.json) of the active
    /// model holds it. Its presence certifies the label for automatic acceptance.
    /// </summary>
    [Serializable()]
    public class ClassificationRiskCertificate
    {
    }

    /// <summary>
    /// A self-learning classifier's decision on a document: the suggested label with its
    /// confidence and threshold, and whether it may be accepted without review.
    /// </summary>
    [Serializable()]
    public class ClassificationDecision
    {
        public Guid LocatorId { get; set; }
        public Guid ClassificationSettingsId { get; set; }
        public ClassificationDecisionStatus Status { get; set; }
        public string Failure { get; set; }
        public string SuggestedLabel { get; set; }
        public double Confidence { get; set; }
        public double? Threshold { get; set; }
        public bool MeetsModelGuards { get; set; }
        public string ModelVersion { get; set; }
        public string PolicyVersion { get; set; }
        public string InputRecipeVersion { get; set; }
        public ClassificationRiskCertificate Certificate { get; set; }

        public bool IsCertified => Certificate != null;

        /// <summary>
        /// Accepted, within the model guards, certified, and at or above a known threshold.
        /// </summary>
        public bool CanAutoAccept =>
            Status == ClassificationDecisionStatus.Accepted
            && MeetsModelGuards
            && IsCertified
            && Threshold.HasValue
            && Confidence >= Threshold.Value;
    }
}
