namespace Brateria.Enterprise.Common.Structures
{
    using System;

    /// <summary>
    /// The counter and annotation values the annotation activities printed on a document
    /// </summary>
    [Serializable()]
    public class AnnotationOutputData
    {
        public string TextAnnotationCntr { get; set; }

        public string TextAnnotationValue { get; set; }

        public string BarcodeAnnotationCntr { get; set; }

        public string BarcodeAnnotationValue { get; set; }
    }
}
