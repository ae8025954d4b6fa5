// Stand-in for ABBYY FineReader Engine: the engine object. No instance exists here, since loading
// the engine refuses (see OutprocLoaderClass); the members are those the project calls.
namespace FREngine
{
    public interface IEngine
    {
        ILicense CurrentLicense { get; }

        void LoadModule(FREngineModuleEnum module);

        ILicenses GetAvailableLicenses(string customerProjectId, string licensePath);

        void SetCurrentLicense(ILicense license, bool isSharedCPUCoresMode);

        IFRDocument CreateFRDocument();
    }

    public interface IFRDocument
    {
        IFRPages Pages { get; }

        void AddImageFile(string imageFileName, object prepareImageMode, object pageIndices);

        void Process(object processingParams);

        void Export(string fileName, FileExportFormatEnum exportFormat, object exportParams);

        void Close();
    }

    public interface IFRPages
    {
        int Count { get; }

        IFRPage this[int index] { get; }
    }

    public interface IFRPage
    {
        IPlainText PlainText { get; }

        bool IsEmpty();
    }

    public interface IPlainText
    {
        string Text { get; }
    }
}
