// Stand-in for ABBYY FineReader Engine: the enumerations the project names, with the engine's member names.
namespace FREngine
{
    public enum FREngineModuleEnum
    {
        FREngineModule_TextExtraction,
        FREngineModule_BarcodeReader,
        FREngineModule_BarcodeReading,
    }

    public enum LicenseCounterTypeEnum
    {
        LCT_Pages,
        LCT_Units,
    }

    public enum PictureColorityModeEnum
    {
        PCM_Color,
        PCM_Grayscale,
        PCM_BlackWhite
    }

    public enum PDFMRCModeEnum
    {
        MRCM_MrcAuto,
        MRCM_MrcAlways,
        MRCM_MrcDisabled,
    }

    public enum PDFExportModeEnum
    {
        PET_ImageOnText,
        PET_TextAndPictures,
        PET_TextOverImage,
    }

    public enum PDFExportScenarioEnum
    {
        PES_Default,
        PDFESC_ExportScenarioBalanced,
        PDFESC_ExportScenarioMinSize,
        PDFESC_ExportScenarioMaxQuality,
        PDFESC_ExportScenarioMaxSpeed,
    }

    public enum PDFVersionEnum
    {
        PDFVN_Auto,
        PDFVN_PDFA1a,
        PDFVN_PDFA1b,
    }

    public enum PDFAComplianceModeEnum
    {
        PAC_None,
        PAC_PDFA1a,
        PAC_PDFA1b,
    }

    public enum PDFResolutionTypeEnum
    {
        PRT_Auto,
        PRT_Fixed,
    }

    public enum ColorPictureFormatsEnum
    {
        AutoFormat,
        Jpeg,
        Jpeg2000,
        ZipJpeg,
        Flate,
    }

    public enum BwPictureFormatsEnum
    {
        AutoFormat,
        Raw,
        Jbig2,
        Jbig2Lossless,
    }

    public enum FileExportFormatEnum
    {
        FEF_PDF,
        FEF_TextUnicodeDefaults,
    }

    public enum KnownPictureFormatEnum
    {
        KPF_JPEG,
        KPF_PNG_1_BIT,
        KPF_PNG,
    }

    public enum MultiProcessingModeEnum
    {
        MPM_Auto,
        MPM_SingleProcess,
        MPM_MultiProcesses,
    }

    public enum ThreeStatePropertyValueEnum
    {
        TSPV_Auto,
        TSPV_Yes,
        TSPV_No,
    }
}
