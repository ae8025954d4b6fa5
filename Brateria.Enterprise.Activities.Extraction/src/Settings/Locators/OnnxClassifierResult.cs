/*
 * Holds one document's classification outcome: FromPredictions builds it from a ranked prediction
 * list, and GetValue hands its fields to callers as strings looked up by name. The first
 * prediction fills the main type, confidence and decision fields, and the next two fill the
 * alternative suggestions. Each confidence is multiplied by 100, so 0.873 is stored as 87.3.
 */
#nullable disable
using System.Globalization;
using Brateria.Enterprise.Activities.Extraction.Settings.BertOnnx;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators
{
    [Serializable]
    public sealed class OnnxClassifierResult(): IClassifierDecisionResult
    {
        public string? Type { get; set; }

        /// <summary>
        /// Read-only mirror of Type, so the top prediction can be read under either name.
        /// </summary>
        public string? SuggestedType => Type;
        public string? SuggestedType2 { get; set; }
        public string? SuggestedType3 { get; set; }
        public double? SuggestedConfidence2 { get; set; }
        public double? SuggestedConfidence3 { get; set; }

        public double ConfidencePercent { get; set; }

        /// <summary>
        /// Alias of ConfidencePercent; both names read and write one stored value.
        /// </summary>
        public double Confidence
        {
            get => ConfidencePercent;
            set => ConfidencePercent = value;
        }

        public bool IsConfident { get; set; }
        public double DecisionScore { get; set; }
        public double? Threshold { get; set; }
        public string? ThresholdKind { get; set; }

        /// The filename of the document from where the result is extracted from
        public string? FileNameFull { get; set; }

        /// <summary>
        /// Gets the filename without the path
        /// </summary>
        public string? FileName => Path.GetFileName(FileNameFull);


        /// <summary>
        /// Document the result belongs to.
        /// </summary>
        public WorkflowDocument? Document { get; set; } = null!;

        /// <summary>
        /// Takes the list order as the ranking and does not sort it. An empty list yields null
        /// rather than a result.
        /// </summary>
        internal static OnnxClassifierResult? FromPredictions(
            WorkflowDocument document,
            IReadOnlyList<ClassificationResultOnnx> predictions)
        {
            if (predictions.Count == 0)
            {
                return null;
            }

            var primary = predictions[0];
            // ElementAtOrDefault gives null when fewer than two or three predictions exist, and
            // the second and third suggestion fields then stay null.
            var second = predictions.ElementAtOrDefault(1);
            var third = predictions.ElementAtOrDefault(2);

            // A null second or third prediction makes its scaled confidence null, not zero.
            return new OnnxClassifierResult
            {
                Type = primary.DocumentType,
                ConfidencePercent = primary.Confidence * 100,
                IsConfident = primary.IsConfident,
                DecisionScore = primary.DecisionScore,
                Threshold = primary.Threshold,
                ThresholdKind = primary.ThresholdKind,
                Document = document,
                FileNameFull = document.StoredFullName,
                SuggestedType2 = second?.DocumentType,
                SuggestedConfidence2 = second?.Confidence * 100,
                SuggestedType3 = third?.DocumentType,
                SuggestedConfidence3 = third?.Confidence * 100
            };
        }

        public string GetValue(string name)
        {
            // Names match case-sensitively, and an unknown name gives "". "0.##" keeps at most two
            // decimals, so 87.3456 becomes "87.35" and 90 becomes "90". "R" keeps the full
            // decision score and threshold, and a null optional number gives "".
            return name switch
            {
                "Type" => Type,
                "Confidence" => ConfidencePercent.ToString("0.##", CultureInfo.InvariantCulture),
                "SuggestedType" => SuggestedType,
                "SuggestedType2" => SuggestedType2,
                "SuggestedType3" => SuggestedType3,
                "SuggestedConfidence2" => SuggestedConfidence2?.ToString("0.##", CultureInfo.InvariantCulture) ?? "",
                "SuggestedConfidence3" => SuggestedConfidence3?.ToString("0.##", CultureInfo.InvariantCulture) ?? "",
                "IsConfident" => IsConfident.ToString(),
                "DecisionScore" => DecisionScore.ToString("R", CultureInfo.InvariantCulture),
                "Threshold" => Threshold?.ToString("R", CultureInfo.InvariantCulture) ?? "",
                "ThresholdKind" => ThresholdKind,
                _ => "",
            };
        }
    }
}
