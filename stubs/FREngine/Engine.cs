// Stand-in for ABBYY FineReader Engine: the engine object and the objects it creates. No instance
// exists here, since loading the engine refuses (see OutprocLoaderClass); the members are those the
// project calls.
namespace FREngine
{
    public interface IEngine
    {
        ILicense CurrentLicense { get; }

        IMultiProcessingParams MultiProcessingParams { get; }

        void LoadModule(FREngineModuleEnum module);

        void LoadPredefinedProfile(string profileName);

        ILicenses GetAvailableLicenses(string customerProjectId, string licensePath);

        void SetCurrentLicense(ILicense license, bool isSharedCPUCoresMode);

        FRDocument CreateFRDocument();

        PrepareImageMode CreatePrepareImageMode();

        PageProcessingParams CreatePageProcessingParams();

        DocumentProcessingParams CreateDocumentProcessingParams();

        /// <summary>
        /// Dispose does nothing in these stubs, since no native object is ever created; in the
        /// Foxit SDK it releases the native object behind the wrapper.
        /// </summary>
        PDFExportParams CreatePDFExportParams();

        ILanguageDatabase CreateLanguageDatabase();

        IRegion CreateRegion();

        IImageModification CreateImageModification();
    }

    public interface IMultiProcessingParams
    {
        bool UseOnlyPhysicalCPUCores { get; set; }

        int RecognitionProcessesCount { get; set; }

        MultiProcessingModeEnum MultiProcessingMode { get; set; }
    }

    public interface IFRDocument
    {
        IFRPages Pages { get; }

        void AddImageFile(string imageFileName, object prepareImageMode, object pageIndices);

        void Process(object processingParams);

        void Export(string fileName, FileExportFormatEnum exportFormat, object exportParams);

        void Close();
    }

    public interface FRDocument : IFRDocument
    {
    }

    public interface IFRPages
    {
        int Count { get; }

        IFRPage this[int index] { get; }
    }

    public interface IFRPage
    {
        IPlainText PlainText { get; }

        ILayout Layout { get; }

        IImageDocument ImageDocument { get; }

        bool IsEmpty();

        void Flush(bool releaseResources);
    }

    public interface IPlainText
    {
        string Text { get; }
    }

    public interface ILayout
    {
        int Width { get; }

        int Height { get; }
    }

    public interface IImageDocument
    {
        IImage BlackWhiteImage { get; }

        void Modify(IImageModification modification);
    }

    public interface IImage
    {
        int Width { get; }

        int Height { get; }

        int XResolution { get; }

        int YResolution { get; }
    }

    public interface IRegion
    {
        void AddRect(int left, int top, int right, int bottom);
    }

    public interface IImageModification
    {
        void AddPaintRegion(IRegion region, int color);
    }

    public interface IPrepareImageMode
    {
    }

    public interface PrepareImageMode : IPrepareImageMode
    {
    }

    public interface IPageProcessingParams
    {
        IRecognizerParams RecognizerParams { get; }
    }

    public interface PageProcessingParams : IPageProcessingParams
    {
    }

    public interface IDocumentProcessingParams
    {
        PageProcessingParams PageProcessingParams { get; }
    }

    public interface DocumentProcessingParams : IDocumentProcessingParams
    {
    }

    public interface IRecognizerParams
    {
        ITextLanguage TextLanguage { get; set; }
    }

    public interface ILanguageDatabase
    {
        ITextLanguage CreateCompoundTextLanguage(string languageNames);
    }

    public interface ITextLanguage
    {
    }
}
