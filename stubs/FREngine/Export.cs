// Stand-in for ABBYY FineReader Engine: the PDF export parameters the project sets.
namespace FREngine
{
    public interface IPDFExportParams
    {
        PictureColorityModeEnum Colority { get; set; }

        bool CorrectColorDepth { get; set; }

        PDFMRCModeEnum MRCMode { get; set; }

        PDFAComplianceModeEnum PDFAComplianceMode { get; set; }

        PDFExportModeEnum TextExportMode { get; set; }

        PDFResolutionTypeEnum ResolutionType { get; set; }

        int Resolution { get; set; }

        PDFExportScenarioEnum Scenario { get; set; }

        IPictureCompressionParams PictureCompressionParams { get; }

        IPDFFeatures PDFFeatures { get; }
    }

    public interface PDFExportParams : IPDFExportParams
    {
    }

    public interface IPictureCompressionParams
    {
        int GrayPictureFormats { get; set; }

        int ColorPictureFormats { get; set; }

        int BwPictureFormats { get; set; }

        int JpegQuality { get; set; }
    }

    public interface IPDFFeatures
    {
        ThreeStatePropertyValueEnum WriteTaggedPDF { get; set; }

        ThreeStatePropertyValueEnum WriteXmpMetadata { get; set; }

        bool EnablePDFUACompliance { get; set; }
    }
}
