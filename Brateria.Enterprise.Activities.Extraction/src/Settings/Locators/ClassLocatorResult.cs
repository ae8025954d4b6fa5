/*
 * Two property bags hold a document classification outcome with the same scoring fields. The
 * internal ClassificationResult adds the model version. The serializable ClassLocatorResult adds
 * the decision, the source file path and the workflow document.
 */
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using System;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators
{
    internal class ClassificationResult
    {
        public string TrainedModelVersion { get; set; }
        public string DocumentType { get; set; }
        public double Confidence { get; set; }
        public double? Threshold { get; set; }
        public bool IsConfident { get; set; } = true;
        /// <summary>
        /// NaN by default, so an unset score compares false against any threshold.
        /// </summary>
        public double DecisionScore { get; set; } = double.NaN;
        public string ThresholdKind { get; set; } = "legacy";
    }

    [Serializable]
    public class ClassLocatorResult : IClassLocatorResult
    {
        public ClassificationDecision Decision { get; set; }
        public string Type { get; set; }
        public double Confidence { get; set; }
        public double? Threshold { get; set; }
        public bool IsConfident { get; set; } = true;
        public double DecisionScore { get; set; } = double.NaN;
        public string ThresholdKind { get; set; } = "legacy";
        public string FileNameFull { get; set; }
        /// <summary>
        /// Computed on each read from FileNameFull, so "C:\in\a.pdf" gives "a.pdf" and a null path
        /// gives null.
        /// </summary>
        public string FileName => System.IO.Path.GetFileName(FileNameFull);
        public WorkflowDocument Document { get; set; }
    }
}
