namespace Brateria.Enterprise.Common.Structures
{
    /// <summary>
    /// Where the label of a classified document (or of one review type selection) came from.
    /// Training export accepts only labels with a known source.
    /// </summary>
    public enum ClassificationFeedbackSource
    {
        Unknown = 0,
        Automatic = 1,
        Human = 2,
        Review = 3,
        DocReview = 4,
        ManualReview = 5,
        BlindAudit = 6,
        RandomSpotCheck = 7,
        IndependentLabelReview = 8,
        CorrectedClassification = 9
    }
}
