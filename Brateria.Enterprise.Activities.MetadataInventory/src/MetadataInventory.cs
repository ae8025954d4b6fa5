using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Brateria.Enterprise.Activities.MetadataInventory.MetadataReaders;
using Brateria.Enterprise.Activities.MetadataInventory.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Activities.MetadataInventory;

/// <summary>
/// The MetadataInventory activity. With MetadataReaderLocal it reads the metadata of the first
/// medium of every export document (in parallel, each under the Timeout in seconds) with the
/// reader for its file type, and keeps it on the medium for the activities after it (such as
/// MetadataCleaning). PDFs are read with Foxit first; the Aspose reader then completes the same
/// metadata (and reads embedded images when IsCheckPdfImages is set).
/// </summary>
public class MetadataInventory : IActivity
{
    private readonly IProgress<ProgressMessage> _progress;
    private readonly int _processId;
    private readonly CancellationToken _ct;
    private MetadataInventorySettings _settings;

    public MetadataInventory(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
    {
        _progress = progress;
        _processId = processId;
        _ct = ct;
    }

    public bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop)
    {
        _settings = baseSettings as MetadataInventorySettings
            ?? throw new ArgumentException("MetadataInventory needs MetadataInventorySettings.", nameof(baseSettings));

        // The site crawler, which fills the inventory database from SharePoint sites, is not part
        // of this activity's code.
        if (_settings.InventoryAction != MetadataInventoryActions.MetadataReaderLocal)
        {
            throw new NotSupportedException($"Metadata inventory action {_settings.InventoryAction} is not supported by this activity.");
        }

        var parallelOptions = new ParallelOptions
        {
            MaxDegreeOfParallelism = _settings.MaxDegreeOfParallelism <= 0 ? -1 : _settings.MaxDegreeOfParallelism,
            CancellationToken = _ct
        };

        Parallel.ForEach(docProcess.CurrentExportDocuments, parallelOptions, doc =>
        {
            if (doc.Media == null || doc.Media.Count == 0)
            {
                return;
            }
            var fileName = doc.Media[0].FileName;
            try
            {
                _progress?.Report(new ProgressMessage($"Reading metadata : {fileName}", _processId, ProgressTypes.Obsolete));
                var reading = Task.Run(() => ReadMetadata(fileName), _ct);
                if (!reading.Wait(TimeSpan.FromSeconds(_settings.Timeout), _ct))
                {
                    throw new TimeoutException($"Reading metadata took longer than {_settings.Timeout} s.");
                }
                doc.Media[0].Metadata = reading.Result;
                if (reading.Result != null && reading.Result.PageCount > 0)
                {
                    doc.Media[0].PageCount = reading.Result.PageCount;
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                var error = ex is AggregateException aggregate && aggregate.InnerException != null ? aggregate.InnerException : ex;
                // As in the other activities, an error is only absorbed when documents may be
                // skipped and another export document exists.
                if ((docProcess.ISelectedWorkflow?.IgnoreErrorDocuments ?? false) && docProcess.AllExportDocuments.Any(p => p != doc))
                {
                    doc.DocumentState.Note = error.Message;
                    _progress?.Report(new ProgressMessage($"Error reading metadata : {fileName} : {error.Message}", _processId, ProgressTypes.Error));
                }
                else
                {
                    throw new Exception($"Error reading metadata of {fileName}: {error.Message}", error);
                }
            }
        });

        return true;
    }

    private DocumentMetadata ReadMetadata(string fileName)
    {
        switch (Path.GetExtension(fileName).ToLower())
        {
            case ".pdf":
                var metadata = new FoxitMetadataReader().ExtractPdfMetadata(fileName);
                return new AsposeMetadataReader().ExtractPdfMetadata(fileName, metadata, _settings);

            case ".doc":
            case ".rtf":
            case ".odt":
            case ".docx":
                return new WordMetadataReader().ExtractMetadata(fileName, _settings);

            case ".xls":
            case ".xlsx":
            case ".csv":
            case ".ods":
                return new ExcelMetadataReader().ExtractMetadata(fileName, _settings);

            case ".ppt":
            case ".pptx":
            case ".odp":
                return new PptMetadataReader().ExtractMetadata(fileName, _settings);

            case ".jpg":
            case ".jpeg":
            case ".png":
            case ".bmp":
            case ".tif":
            case ".tiff":
            case ".gif":
            case ".ico":
                return new ImageMetadataReaderInt().ExtractMetadata(fileName, _settings);

            default:
                throw new Exception($"Unsupported file type: {Path.GetExtension(fileName)}");
        }
    }

    public void Dispose()
    {
    }
}
