/*
 * Gives scripts read-only access to the counter and value strings of the text and barcode
 * annotations in the wrapped output data, which must be assigned first.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Scripting.Objects
{
    public class SCAnnotationOutputData
    {
        internal AnnotationOutputData Data;

        public string TextAnnotationCntr => Data.TextAnnotationCntr;

        public string TextAnnotationValue => Data.TextAnnotationValue;

        public string BarcodeAnnotationCntr => Data.BarcodeAnnotationCntr;

        public string BarcodeAnnotationValue => Data.BarcodeAnnotationValue;
    }
}
