using System;
using System.Xml.Serialization;

namespace Brateria.Enterprise.Activities.Recognition.Settings.PdfExportSettings
{
    /// <summary>
    /// Standard PDF export (the PDF library, no ABBYY).
    /// </summary>
    [Serializable]
    public class PdfExportTypeStandardSettings : PdfExportTypeSettings
    {
        public PdfExportTypeStandardSettings()
        {
            PdfExportType = PdfExportTypes.Aspose;
        }

        /// <summary>
        /// The compliance format as the PDF library names it.
        /// </summary>
        [XmlIgnore]
        public Aspose.Pdf.PdfFormat PdfComplianceFormatAspose => PdfComplianceFormat switch
        {
            PdfComplianceFormats.PdfA1a => Aspose.Pdf.PdfFormat.PDF_A_1A,
            PdfComplianceFormats.PdfA1b => Aspose.Pdf.PdfFormat.PDF_A_1B,
            PdfComplianceFormats.PdfUA1 => Aspose.Pdf.PdfFormat.PDF_UA_1,
            _ => Aspose.Pdf.PdfFormat.v_1_7
        };
    }
}
