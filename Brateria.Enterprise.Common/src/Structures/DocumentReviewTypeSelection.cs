using System;

namespace Brateria.Enterprise.Common.Structures
{
    /// <summary>
    /// The document type chosen for a document within one document review type group (one
    /// classification settings profile), with the review state of that choice.
    /// </summary>
    [Serializable()]
    public class DocumentReviewTypeSelection
    {
        public Guid GroupId { get; set; }
        public string GroupName { get; set; }
        public Guid ClassificationSettingsId { get; set; }
        public Guid DocumentTypeId { get; set; }
        public string DocumentTypeName { get; set; }
        public string DocumentTypeDisplayName { get; set; }
        public int ClassificationConf { get; set; }
        public ClassificationDecision ClassificationDecision { get; set; }

        public bool? IsDocReviewConfirmed { get; set; }
        public bool IsDocReviewValid { get; set; } = true;
        public ErrorNotification DocReviewErrDesc { get; set; }

        public ClassificationFeedbackSource FeedbackSource { get; set; }
        public bool IsIndependentLabelReview { get; set; }
        public bool IsMarkedForClassTrainer { get; set; }
        public bool IsAuditSelected { get; set; }
        public string AuditPolicyVersion { get; set; }

        /// <summary>
        /// The placeholder type: the fixed id 11111111-1111-1111-1111-111111111111 or the name
        /// "Unclassified".
        /// </summary>
        public bool IsUnclassified =>
            DocumentTypeId == new Guid("11111111-1111-1111-1111-111111111111")
            || string.Equals(DocumentTypeName, "Unclassified", StringComparison.OrdinalIgnoreCase);
    }
}
