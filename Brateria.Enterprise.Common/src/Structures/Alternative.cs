using System;
using System.IO;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Common.Structures
{
    /// <summary>
    /// One found value of a field with its position and validation state. Stored JSON names it
    /// "Brateria.Enterprise.Common.Structures.Alternative, Brateria.Enterprise.Common".
    /// </summary>
    [Serializable]
    public class Alternative : IAlternative
    {
        /// <summary>
        /// The OCR line the value was read from. Line reads and writes this field.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public OcrLine line;

        /// <summary>
        /// Set by the black/white list search: the value was found in the dossier list or in the
        /// global list.
        /// </summary>
        public bool _isDossierWhitelistFound;
        public bool _isGlobalWhitelistFound;

        public OcrLine Line { get => line; set => line = value; }

        /// <summary>
        /// Other candidates found for the same value; not stored.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public System.Collections.Generic.List<IAlternative> Alternatives { get; } = new();

        public WorkflowDocument Document { get; set; }

        public int MediaIndex { get; set; }
        public int PageIndex { get; set; }
        public string FileNameFull { get; set; }

        /// <summary>
        /// File name part of FileNameFull; null when FileNameFull is null.
        /// </summary>
        public string FileName => Path.GetFileName(FileNameFull);

        public string Value { get; set; }
        public string DisplayValue { get; set; }
        public string DescriptionValue { get; set; }
        public string ErrDescription { get; set; }
        public string MatchedAnchorsString { get; set; }

        /// <summary>
        /// The anchor a matched anchor line was found by (OcrReader); not stored.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public ILocatorAnchor Anchor { get; set; }

        public string SearchItemName { get; set; }

        public string TrainingInitialTemplate { get; set; }
        public Guid? TrainingInitialFieldId { get; set; }
        public OcrLine TrainingInitialLine { get; set; }
        public List<VisualDetectionEvidence> VisualDetections { get; set; }

        public double Confidence { get; set; }
        public double OmrFillPerc { get; set; }
        public int OffsetX { get; set; }
        public int OffsetY { get; set; }
        public double OriginalTop { get; set; }
        public double OriginalHeight { get; set; }
        public bool ForcePreventZoneRemovalShrink { get; set; }

        /// <summary>
        /// Zone removal keeps the zone as it is when shrinking is forced off (a merged zone) or
        /// when the user set the zone (IsValidationModified).
        /// </summary>
        public bool IsPreventZoneRemovalShrink => ForcePreventZoneRemovalShrink || IsValidationModified;

        public string RecordIndex { get; set; }
        public Guid RecordDatabaseId { get; set; }

        /// <summary>
        /// Valid when forced or always valid; otherwise when the zone is not invalid and a required
        /// field has a value. The rule result (IsValidationRuleValid) is checked separately by the
        /// callers.
        /// </summary>
        public bool IsValidationValid =>
            IsValidationAlwaysValid
            || IsValidationForced
            || (!IsValidationZoneInvalid && !(IsValidationFieldRequired && string.IsNullOrWhiteSpace(Value)));

        /// <summary>
        /// Null when no rule has run.
        /// </summary>
        public bool? IsValidationRuleValid { get; set; }
        public bool IsValidationZoneInvalid { get; set; }
        public bool IsValidationModified { get; set; }
        public bool IsValidationForced { get; set; }
        public bool IsValidationAlwaysValid { get; set; }
        public bool IsValidationConfirmed { get; set; }
        public bool IsValidationConfirmedInitial { get; set; }
        public bool IsValidationFieldRequired { get; set; }

        /// <summary>
        /// Copies the flags that hold for the whole field (required, always valid, forced) from
        /// the result.
        /// </summary>
        public void InheritPropertiesFromResult(IExtractionResult result)
        {
            if (result == null)
                return;

            IsValidationFieldRequired = result.IsValidationFieldRequired;
            IsValidationAlwaysValid = result.IsValidationAlwaysValid;
            IsValidationForced = result.IsValidationForced;
        }

        /// <summary>
        /// A shallow copy: the copy shares Line and Document with this alternative.
        /// </summary>
        public Alternative Clone()
        {
            return (Alternative)MemberwiseClone();
        }

        /// <summary>
        /// Takes over the visual detections of the alternatives merged into this one (008
        /// MergeAlternatives, 034 zone merging). This alternative itself may be in the list; it
        /// and detections already held are skipped.
        /// </summary>
        public void MergeVisualDetections(IEnumerable<IAlternative> alternatives)
        {
            foreach (var other in alternatives.OfType<Alternative>())
            {
                if (ReferenceEquals(other, this) || other.VisualDetections == null)
                    continue;

                VisualDetections ??= new List<VisualDetectionEvidence>();
                VisualDetections.AddRange(other.VisualDetections.Where(d => !VisualDetections.Contains(d)));
            }
        }
    }
}
