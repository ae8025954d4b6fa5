namespace Brateria.Enterprise.SelectionListModel;

/// <summary>
/// acceptance.json: whether, and above which score and margin, a prediction may be accepted
/// automatically. Only a calibrated policy confirmed on a fresh, independent test set with an
/// error upper bound within MaximumErrorRate is certified.
/// </summary>
public sealed class AcceptancePolicy
{
    public bool Calibrated { get; set; }
    public bool Certified { get; set; }
    public string Reason { get; set; } = "NOT_CALIBRATED";
    public double? MinimumScore { get; set; }
    public double? MinimumMargin { get; set; }
    public double MaximumErrorRate { get; set; } = 0.02;
    public double ConfidenceLevel { get; set; } = 0.95;
    public string? CalibrationDatasetId { get; set; }
    public string? TestDatasetId { get; set; }
    public bool FreshTest { get; set; }
    public int Accepted { get; set; }
    public int Errors { get; set; }
    public double? ErrorUpperBound { get; set; }

    public void Validate(ModelManifest manifest)
    {
        if (!double.IsFinite(MaximumErrorRate) || MaximumErrorRate is <= 0 or >= 1 ||
            !double.IsFinite(ConfidenceLevel) || ConfidenceLevel is <= 0 or >= 1 ||
            string.IsNullOrWhiteSpace(Reason))
            throw new InvalidDataException("INVALID_ACCEPTANCE_POLICY");
        if (Calibrated && (MinimumScore is not { } score || MinimumMargin is not { } margin || !double.IsFinite(score) || !double.IsFinite(margin) ||
            CalibrationDatasetId != manifest.CalibrationDatasetId))
            throw new InvalidDataException("INVALID_ACCEPTANCE_CALIBRATION");
        // A certificate needs its calibration, a fresh test of this manifest and a bound that
        // holds; the bound is recomputed so a hand-edited file cannot certify itself.
        if (Certified && (!Calibrated || !FreshTest || TestDatasetId is null || TestDatasetId != manifest.TestDatasetId ||
            Accepted <= 0 || Errors < 0 || Errors > Accepted ||
            BinomialErrorUpperBound(Errors, Accepted, ConfidenceLevel) > MaximumErrorRate))
            throw new InvalidDataException("INVALID_ACCEPTANCE_CERTIFICATE");
    }

    /// <summary>
    /// One-sided Clopper-Pearson upper bound of the error rate after <paramref name="errors"/>
    /// errors in <paramref name="total"/> trials. No trials give 1. Example: 0 of 150 at 95% gives
    /// about 0.0198.
    /// </summary>
    public static double BinomialErrorUpperBound(int errors, int total, double confidenceLevel)
    {
        if (total <= 0) return 1;
        if (errors < 0 || errors > total || !double.IsFinite(confidenceLevel) || confidenceLevel is <= 0 or >= 1)
            throw new ArgumentOutOfRangeException(nameof(errors));
        if (errors == total) return 1;
        var alpha = 1 - confidenceLevel;
        // The bound is the p where P(X <= errors | total, p) falls to alpha; the CDF decreases in p.
        double low = (double)errors / total, high = 1;
        for (var i = 0; i < 200; i++)
        {
            var middle = (low + high) / 2;
            if (BinomialCdf(errors, total, middle) > alpha) low = middle; else high = middle;
        }
        return high;
    }

    private static double BinomialCdf(int k, int n, double p)
    {
        if (p <= 0) return 1;
        if (p >= 1) return k >= n ? 1 : 0;
        double logP = Math.Log(p), logQ = Math.Log(1 - p), logChoose = 0, sum = 0;
        for (var i = 0; i <= k; i++)
        {
            if (i > 0) logChoose += Math.Log(n - i + 1) - Math.Log(i);
            sum += Math.Exp(logChoose + (i * logP) + ((n - i) * logQ));
        }
        return Math.Min(1, sum);
    }
}
