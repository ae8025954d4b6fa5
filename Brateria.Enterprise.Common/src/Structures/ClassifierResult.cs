using System;

namespace Brateria.Enterprise.Common.Structures
{
    /// <summary>
    /// The outcome of one classifier locator for one medium, kept on the medium (at most one per
    /// locator) so that review and training can read it later.
    /// </summary>
    [Serializable()]
    public class ClassifierResult
    {
        public Guid LocatorId { get; set; }
        public string MediaFileName { get; set; }
        public string DocumentType { get; set; }
        public double Confidence { get; set; }
        public ClassificationDecision Decision { get; set; }
    }
}
