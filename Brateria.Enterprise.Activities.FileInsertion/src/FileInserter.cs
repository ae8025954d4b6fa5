/*
 * Adds extra documents to a document process and places them in its attachment tree. Execute
 * builds the list in one of three ways: from configured sources, from a pipe-separated extraction
 * field value, or by cloning existing attachments. It then inserts the list at the configured
 * location and afterwards reports any media files it renamed. LoadFiles turns each source into
 * documents, copying local paths through the source guard or fetching http/https URLs directly or
 * through a script class, and expands archives with ProcessZipFile. Direct downloads follow
 * redirects by hand, check every host's resolved addresses, cap the header-declared and streamed
 * size, and delete partial files on failure.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Brateria.Enterprise.Activities.FileInsertion.Settings;
using Brateria.Enterprise.Activities.FileInsertion.Settings.DownloadType;
using Brateria.Enterprise.Activities.FileInsertion.Settings.FileInsertionType;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Scripting;
using Brateria.Enterprise.Scripting.Objects;
using System;
using System.Collections.Generic;
using System.Web;

namespace Brateria.Enterprise.Activities.FileInsertion
{
    /// <summary>
    /// Implements the activity contract. Dispose releases the HttpClient held in _httpClient, which
    /// was either passed in or created by the constructor overloads without an httpClient
    /// parameter.
    /// </summary>
    public class FileInserter : IActivity, IDisposable
    {
        /// <summary>
        /// Counts followed redirects, not requests. The loop in GetValidatedDownloadResponseAsync
        /// allows five redirects, so at most six requests are sent, and a sixth redirect response
        /// throws.
        /// </summary>
        private const int MaxDownloadRedirects = 5;
        /// <summary>
        /// 100 * 1024 * 1024 = 104,857,600 bytes. Applied both to the Content-Length header and to
        /// the bytes actually streamed, so a missing or understated header is still caught during
        /// the copy.
        /// </summary>
        internal const long MaxDownloadBytes = 100L * 1024L * 1024L; // 100 MiB
        /// <summary>
        /// Chunk size of each read in CopyDownloadedContentWithLimitAsync. The size cap is checked
        /// after every chunk, before the chunk is written.
        /// </summary>
        private const int DownloadBufferSize = 81920;

        /// <summary>
        /// Compared case-insensitively against ContentType.MediaType only, so a header such as
        /// "text/html; charset=utf-8" still matches "text/html".
        /// </summary>
        private static readonly HashSet<string> BlockedDownloadMediaTypes = new(StringComparer.OrdinalIgnoreCase)
        {
            "text/html",
            "application/xhtml+xml"
        };

        private readonly IProgress<ProgressMessage> _progress;
        private readonly int _processId;
        private readonly System.Threading.CancellationToken _ct;
        private readonly HttpClient _httpClient;
        private readonly FileInsertionSourceGuard _sourceGuard;
        /// <summary>
        /// Per-instance flag set on the first report, so the unrestricted-path warning appears at
        /// most once for each FileInserter, however many files or Execute calls follow.
        /// </summary>
        private bool _reportedUnrestrictedFixedPathWarning;

        /// <summary>
        /// Loads the guard options through FileInsertionSourceGuardOptions.Load and delegates to
        /// the main constructor.
        /// </summary>
        public FileInserter(IProgress<ProgressMessage> progress, int processId, System.Threading.CancellationToken ct, HttpClient httpClient)
            : this(progress, processId, ct, httpClient, FileInsertionSourceGuardOptions.Load())
        {
        }

        /// <summary>
        /// Main constructor. A null httpClient throws ArgumentNullException here; progress is
        /// stored without a null check and is used for reporting throughout.
        /// </summary>
        public FileInserter(IProgress<ProgressMessage> progress, int processId, System.Threading.CancellationToken ct, HttpClient httpClient, FileInsertionSourceGuardOptions sourceGuardOptions)
        {
            _progress = progress;
            _processId = processId;
            _ct = ct;
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            _sourceGuard = new FileInsertionSourceGuard(sourceGuardOptions);
        }

        /// <summary>
        /// Creates a new HttpClient that this instance then owns and releases in Dispose.
        /// </summary>
        public FileInserter(IProgress<ProgressMessage> progress, int processId, System.Threading.CancellationToken ct)
            : this(progress, processId, ct, new HttpClient(), FileInsertionSourceGuardOptions.Load())
        {
        }

        /// <summary>
        /// Same as the public overload without a client, but takes the guard options directly
        /// instead of loading them.
        /// </summary>
        internal FileInserter(IProgress<ProgressMessage> progress, int processId, System.Threading.CancellationToken ct, FileInsertionSourceGuardOptions sourceGuardOptions)
            : this(progress, processId, ct, new HttpClient(), sourceGuardOptions)
        {
        }

        /// <summary>
        /// Settings are cast with "as", so settings that are not FileInsertionSettings leave
        /// settings null and the first switch throws a NullReferenceException. Any path that does
        /// not throw returns true, including the paths where nothing is inserted.
        /// </summary>
        public bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop)
        {
            var settings = baseSettings as FileInsertionSettings;

            // Stays null when the extraction field is missing or has only whitespace; the check
            // before the placement switch then skips insertion entirely.
            List<WorkflowDocument> docsToInsert = null!;
            // Old and new paths of media renamed in Duplicate mode. They are passed to
            // UpdateMediaNames only after the clones have been inserted.
            List<KeyValuePair<string, string>> replacedFiles = new List<KeyValuePair<string, string>>();

            switch (settings.FileInsertionType)
            {
                case FileInsertionTypes.Fixed:
                    docsToInsert = LoadFiles(
                        (settings.FileInsertionTypeObject as FileInsertionTypeFixed)
                        .Files,
                        docProcess.InsertedFilesFolder,
                        settings.ContentSettings,
                        settings.Proxy,
                        settings,
                        FileInsertionSourceKind.FixedConfiguration);
                    break;

                case FileInsertionTypes.ExtractionField:
                    // Matches field names case-insensitively by lowering both sides; the first
                    // matching result wins.
                    var er = docProcess.ExtractionResults.Results.FirstOrDefault(p => p.ExtractionField.Name.ToLower()
                        .Equals((settings.FileInsertionTypeObject as FileInsertionTypeField)
                            .ExtractionFieldName.ToLower()));
                    if (er != null)
                    {
                        if (!string.IsNullOrWhiteSpace(er.Value))
                        {
                            var allFiles = er.Value.Split(new[] { "|" }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

                            // The count is validated before any file is loaded, so an over-limit
                            // list fails without copying or downloading anything.
                            _sourceGuard.ValidateExtractionFieldSourceCount(allFiles.Count);

                            docsToInsert = LoadFiles(
                                allFiles,
                                docProcess.InsertedFilesFolder,
                                settings.ContentSettings,
                                settings.Proxy,
                                settings,
                                FileInsertionSourceKind.ExtractionField);
                        }
                    }
                    else
                    {
                        // A missing field is reported and ignored rather than thrown. This message
                        // uses the one-argument ProgressMessage constructor, so it carries no
                        // process id.
                        _progress.Report(new ProgressMessage($"Batch Extractionfield {(settings.FileInsertionTypeObject as FileInsertionTypeField).ExtractionFieldName } does not exist and will be ignored"));
                    }

                    break;

                case FileInsertionTypes.Duplicate:
                    var dv = settings.FileInsertionTypeObject as FileInsertionTypeDuplicate;

                    // Flattening happens before Attachments is filtered, so the filter, the
                    // removal and the clones all work on the flattened list.
                    docProcess.FlattenDocumentStructure();

                    // Keeps attachments that are not classification targets and whose origin is
                    // not Indexed, EmbeddedFile or Archive. A type name of "--" accepts any
                    // document type; otherwise one of the document's types must match
                    // case-insensitively.
                    var docToDuplicate = docProcess.Attachments.Where(p =>
                            p.DocumentState.State != DocumentState.DocumentStates.MultiClassificationTarget &&
                            p.DocumentState.State != DocumentState.DocumentStates.AutoClassificationTarget &&
                            p.OriginType != OriginTypes.Indexed && p.OriginType != OriginTypes.EmbeddedFile &&
                            p.OriginType != OriginTypes.Archive &&
                            (dv.DocumentTypeName.Equals("--") || p.DocumentTypes.Any(q =>
                                q.Name.Equals(dv.DocumentTypeName,
                                    StringComparison.InvariantCultureIgnoreCase))))
                        .ToList();

                    // Originals leave Attachments, but docToDuplicate still references them, so
                    // they can be renamed and cloned below.
                    if (dv.RemoveOriginalDoc)
                    {
                        docToDuplicate.ForEach(p => { docProcess.Attachments.Remove(p); });
                    }

                    foreach (var current in docToDuplicate)
                    {
                        foreach (var medium in current.Media)
                        {
                            // Renames only names containing "_" but not "_dup", e.g. "3_scan.pdf"
                            // becomes "3_scan_dup.pdf", while "scan.pdf" and "3_scan_dup.pdf" are
                            // left as they are. The file is moved on disk right away, before any
                            // clone is made.
                            if (Path.GetFileName(medium.FileName).Contains("_") && !Path.GetFileName(medium.FileName).Contains("_dup"))
                            {
                                var n = Path.Combine(Path.GetDirectoryName(medium.FileName), Path.GetFileNameWithoutExtension(medium.FileName) + "_dup" + Path.GetExtension(medium.FileName));
                                File.Move(medium.FileName, n);
                                replacedFiles.Add(new KeyValuePair<string, string>(medium.FileName, n));
                            }
                        }
                    }

                    // Builds a fresh list of clones; the selected originals themselves are never
                    // inserted.
                    docsToInsert = new List<WorkflowDocument>();

                    foreach (var current1 in docToDuplicate)
                    {
                        docsToInsert.Add(current1.Clone()); ;
                    }

                    // Marks only the clones as DuplicatedFile; the originals keep their origin
                    // type.
                    docsToInsert.ForEach(p => p.OriginType = OriginTypes.DuplicatedFile);

                    break;

                default:
                    // Any insertion type not listed above fails the activity before anything is
                    // placed.
                    throw new Exception($"Unhandled FileInsertionType: {settings.FileInsertionType}");
            }

            // Skips placement and the media-name updates when nothing was produced. In Duplicate
            // mode replacedFiles can only be non-empty when docToDuplicate, and therefore
            // docsToInsert, is non-empty.
            if (docsToInsert != null && docsToInsert.Any())
            {
                switch (settings.InsertLocation)
                {
                    // Puts the new documents in front of all existing top-level attachments, or
                    // simply adds them when there are none.
                    case InsertLocations.StartBatch:
                        if (docProcess.Attachments.Any())
                        {
                            docProcess.Attachments.InsertRange(0, docsToInsert);
                        }
                        else
                        {
                            docProcess.Attachments.AddRange(docsToInsert);
                        }

                        break;

                    // Appends the new documents after all top-level attachments.
                    case InsertLocations.EndBatch:
                        docProcess.Attachments.AddRange(docsToInsert);
                        break;

                    // Places the documents just before the first current export document. Inside a
                    // parent they go into Parent.Children and get their Parent set; otherwise they
                    // go into top-level Attachments. With no export documents nothing is inserted.
                    case InsertLocations.Start:
                        var fde = docProcess.CurrentExportDocuments.FirstOrDefault();
                        if (fde != null)
                        {
                            if (fde.Parent != null)
                            {
                                var fdeIndex = fde.Parent.Children.IndexOf(fde);
                                fde.Parent.Children.InsertRange(fdeIndex, docsToInsert);
                                foreach (var workflowDocument in docsToInsert)
                                {
                                    workflowDocument.Parent = fde.Parent;
                                }
                            }
                            else
                            {
                                var fdeIndex = docProcess.Attachments.IndexOf(fde);
                                docProcess.Attachments.InsertRange(fdeIndex, docsToInsert);
                            }
                        }

                        break;

                    // Mirrors Start, but inserts directly after the last current export document.
                    // Insertion at index + 1 keeps the documents in their original order.
                    case InsertLocations.End:
                        var lde = docProcess.CurrentExportDocuments.LastOrDefault();
                        if (lde != null)
                        {
                            if (lde.Parent != null)
                            {
                                var ldeIndex = lde.Parent.Children.IndexOf(lde);
                                // IndexOf gives the position of lde, so the new documents start at
                                // ldeIndex + 1. When lde is the last child, that index equals
                                // Count and they are appended.
                                if (ldeIndex >= lde.Parent.Children.Count)
                                {
                                    lde.Parent.Children.AddRange(docsToInsert);
                                }
                                else
                                {
                                    lde.Parent.Children.InsertRange(ldeIndex + 1, docsToInsert);
                                }

                                foreach (var workflowDocument in docsToInsert)
                                {
                                    workflowDocument.Parent = lde.Parent;
                                }
                            }
                            else
                            {
                                // Same rule for top-level documents: the new documents go right
                                // after lde in Attachments.
                                var ldeIndex = docProcess.Attachments.IndexOf(lde);
                                if (ldeIndex >= docProcess.Attachments.Count)
                                {
                                    docProcess.Attachments.AddRange(docsToInsert);
                                }
                                else
                                {
                                    docProcess.Attachments.InsertRange(ldeIndex + 1, docsToInsert);
                                }
                            }
                        }

                        break;

                    // Each export document gets its own clones of the inserted set, so no
                    // WorkflowDocument instance appears in more than one place. The set is
                    // inserted in front of each export document within its parent's Children or in
                    // Attachments.
                    case InsertLocations.BeforeEveryDoc:
                        foreach (var kde in docProcess.CurrentExportDocuments)
                        {
                            var cloneddocsToInsert = new List<WorkflowDocument>();
                            foreach (var source in docsToInsert)
                            {
                                cloneddocsToInsert.Add(source.Clone());
                            }

                            if (kde.Parent != null)
                            {
                                var kdeIndex = kde.Parent.Children.IndexOf(kde);
                                kde.Parent.Children.InsertRange(kdeIndex, cloneddocsToInsert);
                                foreach (var workflowDocument in cloneddocsToInsert)
                                {
                                    workflowDocument.Parent = kde.Parent;
                                }
                            }
                            else
                            {
                                var kdeIndex = docProcess.Attachments.IndexOf(kde);
                                docProcess.Attachments.InsertRange(kdeIndex, cloneddocsToInsert);
                            }
                        }

                        break;

                    // Like BeforeEveryDoc with fresh clones for each export document, but each set
                    // is inserted right after that export document.
                    case InsertLocations.AfterEveryDoc:
                        foreach (var ide in docProcess.CurrentExportDocuments)
                        {
                            var cloneddocsToInsert = new List<WorkflowDocument>();
                            foreach (var source in docsToInsert)
                            {
                                cloneddocsToInsert.Add(source.Clone());
                            }

                            if (ide.Parent != null)
                            {
                                var ideIndex = ide.Parent.Children.IndexOf(ide);
                                if (ideIndex >= ide.Parent.Children.Count)
                                {
                                    ide.Parent.Children.AddRange(cloneddocsToInsert);
                                }
                                else
                                {
                                    ide.Parent.Children.InsertRange(ideIndex + 1, cloneddocsToInsert);
                                }
                                foreach (var workflowDocument in cloneddocsToInsert)
                                {
                                    workflowDocument.Parent = ide.Parent;
                                }
                            }
                            else
                            {
                                var ideIndex = docProcess.Attachments.IndexOf(ide);
                                if (ideIndex >= docProcess.Attachments.Count)
                                {
                                    docProcess.Attachments.AddRange(cloneddocsToInsert);
                                }
                                else
                                {
                                    docProcess.Attachments.InsertRange(ideIndex + 1, cloneddocsToInsert);
                                }
                            }
                        }

                        break;

                    default:
                        throw new Exception($"Unhandled InsertLocation: {settings.InsertLocation}");
                }

                // Applied after placement, so the inserted clones are in the process when each old
                // path is replaced by the new "_dup" path. A null is passed as the first argument.
                foreach (var current in replacedFiles)
                {
                    docProcess.UpdateMediaNames(null, current.Key, current.Value);
                }
            }

            return true;
        }

        /// <summary>
        /// Turns each source string into one or more documents, in source order. URLs are
        /// downloaded into storePath; other values are treated as local paths and checked by the
        /// guard. Archive files expand into the documents they contain. The first failing source
        /// throws and abandons the whole list.
        /// </summary>
        private List<WorkflowDocument> LoadFiles(List<String> files, string storePath, IBaseContentSettings contentSettings, string sProxy, FileInsertionSettings settings, FileInsertionSourceKind sourceKind)
        {
            List<WorkflowDocument> newDocs = new List<WorkflowDocument>();

            foreach (var file in files)
            {
                // Progress shows only the scheme, host and file name of a URL, or the file name of
                // a path, so queries and full paths are not reported.
                _progress.Report(new ProgressMessage($"Inserting file: {FormatSourceForProgress(file)}", _processId, ProgressTypes.Normal));

                if (TryCreateHttpDownloadUri(file, out var uri))
                {
                    var fileName = "";
                    var filePath = "";

                    // Number of entries already in storePath, used as the file-name prefix, e.g.
                    // with 4 existing entries a download is stored as "4_dup.pdf".
                    var cnt = new DirectoryInfo(storePath).GetFileSystemInfos().Length;

                    switch (settings.DownloadType)
                    {
                        case DownloadTypes.Default:
                            var extension = Path.GetExtension(uri.LocalPath);
                            if (EnumHelper.GetAllValues<SupportedFileFormats>().Any(p => p.Equals(extension.Replace(".", ""), StringComparison.OrdinalIgnoreCase)) ||
                                EnumHelper.GetAllValuesAndDescriptions<ZipFileFormats>().Any(p => p.Value.Equals(extension.Replace(".", ""), StringComparison.OrdinalIgnoreCase)))
                            {
                                fileName = Path.GetFileName(uri.LocalPath);

                                filePath = Path.Combine(storePath, $"{cnt}_dup{Path.GetExtension(fileName)}");
                                // Blocks on the asynchronous download; the redirect, host, header
                                // and size checks all run inside DownloadFileAsync.
                                DownloadFileAsync(uri, filePath, sProxy).GetAwaiter().GetResult();

                                if (EnumHelper.GetAllValuesAndDescriptions<ZipFileFormats>().Any(p => p.Value.Equals(extension.Replace(".", ""), StringComparison.OrdinalIgnoreCase)))
                                {
                                    newDocs.AddRange(ProcessZipFile(filePath, contentSettings));
                                }
                                else
                                {
                                    newDocs.Add(new WorkflowDocument(Path.GetFileName(fileName), filePath)
                                    {
                                        OriginType = OriginTypes.InsertedFile,
                                        ExtractionResults = new ExtractionResults()
                                    });
                                }
                            }
                            else
                            {
                                // A URL without a recognised extension fails the whole LoadFiles
                                // call, not just this source.
                                throw new Exception($"Url is not valid or does not contain a file name: {file}");
                            }

                            break;

                        case DownloadTypes.Script:
                            // Checks the scheme, credentials and resolved host of the given URL
                            // before the script sees it. The script then performs the transfer
                            // itself, outside the guarded HttpClient.
                            EnsureSafeDownloadUriAsync(uri).GetAwaiter().GetResult();

                            var classTypeScript = settings.DownloadTypeObject as DownloadTypeScript;

                            Type @fdsClass = null;
                            // In the service, the class is looked up in ScriptHandler's
                            // compilation assembly. Otherwise it is looked up in the loaded
                            // assembly whose full name contains the project id. The first exported
                            // type whose name matches case-insensitively is used.
                            if (Global.ExecutingAssembly == ExecutingAssembly.Service)
                            {
                                var sAssembly = ScriptHandler.GetCompilationAssembly(_ct).Result;

                                @fdsClass = sAssembly.ExportedTypes.FirstOrDefault(p => p.Name.Equals(classTypeScript.ScriptClass, StringComparison.InvariantCultureIgnoreCase));
                            }
                            else
                            {
                                var sAssembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(p => p.FullName.Contains(settings.ProjectId.ToString())) ?? throw new Exception("ScriptHandler assembly was not loaded");

                                @fdsClass = sAssembly.ExportedTypes.FirstOrDefault(p => p.Name.Equals(classTypeScript.ScriptClass, StringComparison.InvariantCultureIgnoreCase));
                            }

                            if (@fdsClass == null)
                            {
                                throw new Exception($"Script download '{classTypeScript.ScriptClass}' has no corresponding class in scripting solution");
                            }

                            Action<string> logAction = (s) => { _progress.Report(new ProgressMessage(s, _processId, ProgressTypes.Message)); };
                            Action<string> infoAction = (s) => { _progress.Report(new ProgressMessage(s, _processId, ProgressTypes.Normal)); };

                            // The type needs a public parameterless constructor and must derive
                            // from FileInsertionDownloadScriptBase, or the cast throws
                            // InvalidCastException.
                            var scriptInstance = (FileInsertionDownloadScriptBase)Activator.CreateInstance(@fdsClass);
                            scriptInstance.LogInfo = infoAction;
                            scriptInstance.LogMsg = logAction;

                            scriptInstance.CancellationToken = _ct;

                            fileName = "";

                            // The script writes to a path without an extension and returns a name
                            // whose extension is appended afterwards, e.g. cnt 4 and a returned
                            // "report.tif" turn "4_dup" into "4_dup.tif".
                            filePath = Path.Combine(storePath, $"{cnt}_dup");

                            fileName = scriptInstance.DownloadFile(file, filePath);

                            // The returned name is checked before the file is renamed, so an
                            // unsupported extension throws while the file still sits at the
                            // extensionless path.
                            EnsureSupportedSourceExtension(fileName);

                            File.Move(filePath, filePath + Path.GetExtension(fileName));

                            filePath += Path.GetExtension(fileName);

                            // The size is checked after the script finished writing, since the
                            // script's writes do not pass through the streamed byte cap.
                            _sourceGuard.ValidateLocalFileSize(filePath);

                            if (EnumHelper.GetAllValuesAndDescriptions<ZipFileFormats>().Any(p => p.Value.Equals(Path.GetExtension(fileName).Replace(".", ""), StringComparison.OrdinalIgnoreCase)))
                            {
                                newDocs.AddRange(ProcessZipFile(filePath, contentSettings));
                            }
                            else
                            {
                                newDocs.Add(new WorkflowDocument(Path.GetFileName(fileName), filePath)
                                {
                                    OriginType = OriginTypes.InsertedFile,
                                    ExtractionResults = new ExtractionResults()
                                });
                            }

                            break;

                        default:
                            throw new Exception($"Unhandled download type: {settings.DownloadType}");
                    }
                }
                else
                {
                    // Non-URL sources are URL-decoded first, e.g. "C:\in\my%20file.pdf" becomes
                    // "C:\in\my file.pdf". The guard returns the path that is actually copied.
                    var fileDecoded = HttpUtility.UrlDecode(file);
                    var validatedSource = _sourceGuard.ValidateLocalSource(fileDecoded, sourceKind);
                    // The warning is only for fixed configured paths and only when the guard has
                    // no allowed roots configured; extraction-field paths never trigger it.
                    if (sourceKind == FileInsertionSourceKind.FixedConfiguration && !_sourceGuard.HasConfiguredRoots)
                    {
                        ReportUnrestrictedFixedPathWarning();
                    }

                    var cnt = new DirectoryInfo(storePath).GetFileSystemInfos().Length;

                    // Local copies are named "<count><extension>", e.g. "4.pdf" when storePath
                    // already holds 4 entries. File.Copy without overwrite throws if that name
                    // already exists.
                    var filePath = Path.Combine(storePath, cnt + Path.GetExtension(validatedSource));

                    File.Copy(validatedSource, filePath);

                    // The copy keeps the source's extension, so checking the copy's name decides
                    // archive handling exactly as the source name would.
                    if (IsArchiveSource(filePath))
                    {
                        newDocs.AddRange(ProcessZipFile(filePath, contentSettings));
                    }
                    else
                    {
                        // The document takes the original file name as its name but points at the
                        // copy in storePath.
                        newDocs.Add(new WorkflowDocument(Path.GetFileName(validatedSource), filePath)
                        {
                            OriginType = OriginTypes.InsertedFile,
                            ExtractionResults = new ExtractionResults()
                        });
                    }
                }
            }

            return newDocs;
        }

        /// <summary>
        /// Uses its own per-call client with automatic redirects turned off, and disposes it in
        /// finally. The injected _httpClient is not used for the transfer.
        /// </summary>
        private async Task DownloadFileAsync(Uri uri, string filePath, string proxyUrl)
        {
            HttpClient httpClient = CreateHttpClientWithProxy(proxyUrl);

            try
            {
                // Redirects are followed by hand so each hop's host passes
                // EnsureSafeDownloadUriAsync. The final response is owned and disposed here.
                using var response = await GetValidatedDownloadResponseAsync(httpClient, uri);

                // A non-success final status throws HttpRequestException, which the catch below
                // wraps and which triggers deletion of the partial file.
                response.EnsureSuccessStatusCode();
                ValidateDownloadHeaders(response, uri);

                using var contentStream = await response.Content.ReadAsStreamAsync(_ct);
                // FileMode.Create truncates any existing file. Both using declarations end with
                // the try block, so the file is closed before a catch tries to delete it.
                using var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None);

                // Streams with the 100 MiB cap, since Content-Length may be missing or wrong.
                await CopyDownloadedContentWithLimitAsync(contentStream, fileStream, uri, _ct);
            }
            catch (HttpRequestException ex)
            {
                // Request failures are wrapped in a plain Exception that names the URL and keeps
                // the original as its inner exception.
                TryDeletePartialDownload(filePath);
                throw new Exception($"Failed to download file from '{uri}': {ex.Message}", ex);
            }
            catch (TaskCanceledException ex)
            {
                // Both a client timeout and cancellation through _ct surface as
                // TaskCanceledException and are reported here as a timeout.
                TryDeletePartialDownload(filePath);
                throw new Exception($"Download timeout for file from '{uri}': {ex.Message}", ex);
            }
            catch
            {
                // Any other failure, including the size, content-type and redirect-limit errors,
                // is rethrown unchanged once the partial file is gone.
                TryDeletePartialDownload(filePath);
                throw;
            }
            finally
            {
                httpClient?.Dispose();
            }
        }

        /// <summary>
        /// Returns the first non-redirect response, leaving the caller to dispose it. Trace:
        /// redirectCount goes 0 to 5 across six requests, and a redirect received at count 5
        /// throws. Each hop is checked before it is requested.
        /// </summary>
        private async Task<HttpResponseMessage> GetValidatedDownloadResponseAsync(HttpClient httpClient, Uri initialUri)
        {
            var currentUri = initialUri;
            var redirectCount = 0;

            while (redirectCount <= MaxDownloadRedirects)
            {
                await EnsureSafeDownloadUriAsync(currentUri);

                var response = await httpClient.GetAsync(
                    currentUri,
                    HttpCompletionOption.ResponseHeadersRead,
                    _ct);

                // Any 3xx counts as a redirect here, including 304, which then needs a Location
                // header or throws below.
                if (!IsRedirect(response.StatusCode))
                {
                    return response;
                }

                if (redirectCount == MaxDownloadRedirects)
                {
                    // The redirect response is disposed before throwing so its connection is
                    // released.
                    response.Dispose();
                    throw new InvalidOperationException($"Download from '{initialUri}' exceeded the maximum redirect limit of {MaxDownloadRedirects}.");
                }

                var location = response.Headers.Location;
                response.Dispose();

                if (location == null)
                {
                    throw new InvalidOperationException($"Download from '{currentUri}' returned a redirect without a Location header.");
                }

                // A relative Location such as "/files/b.pdf" is resolved against the URI that
                // produced it, not against the initial one.
                currentUri = location.IsAbsoluteUri
                    ? location
                    : new Uri(currentUri, location);

                redirectCount++;
            }

            throw new InvalidOperationException($"Download from '{initialUri}' exceeded the maximum redirect limit of {MaxDownloadRedirects}.");
        }

        /// <summary>
        /// Runs before the body is read. A missing Content-Length or Content-Type passes these
        /// checks, leaving the size to the streamed limit.
        /// </summary>
        internal static void ValidateDownloadHeaders(HttpResponseMessage response, Uri uri)
        {
            var contentLength = response.Content.Headers.ContentLength;
            // Exactly MaxDownloadBytes is allowed; one more byte is rejected.
            if (contentLength.HasValue && contentLength.Value > MaxDownloadBytes)
            {
                throw new InvalidOperationException(
                    $"Download from '{uri}' exceeds the maximum allowed size of {MaxDownloadBytes} bytes.");
            }

            var mediaType = response.Content.Headers.ContentType?.MediaType;
            if (IsBlockedDownloadMediaType(mediaType))
            {
                throw new InvalidOperationException(
                    $"Download from '{uri}' returned a blocked content type: {mediaType}");
            }
        }

        /// <summary>
        /// Copies until a read returns 0. The running total is checked before each write, e.g. a
        /// last chunk that takes the total from 104,800,000 to 104,881,920 throws without being
        /// written. Earlier chunks stay in destination for the caller to delete.
        /// </summary>
        internal static async Task CopyDownloadedContentWithLimitAsync(
            Stream source,
            Stream destination,
            Uri uri,
            System.Threading.CancellationToken cancellationToken)
        {
            var buffer = new byte[DownloadBufferSize];
            long totalBytes = 0;

            while (true)
            {
                var bytesRead = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken);
                if (bytesRead == 0)
                {
                    break;
                }

                totalBytes += bytesRead;
                if (totalBytes > MaxDownloadBytes)
                {
                    throw new InvalidOperationException(
                        $"Download from '{uri}' exceeds the maximum allowed size of {MaxDownloadBytes} bytes.");
                }

                await destination.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
            }
        }

        private static bool IsBlockedDownloadMediaType(string mediaType)
        {
            // Null or blank media types are never blocked.
            return !string.IsNullOrWhiteSpace(mediaType) && BlockedDownloadMediaTypes.Contains(mediaType);
        }

        /// <summary>
        /// Swallows only IO and access errors, so cleanup never replaces the exception that caused
        /// it.
        /// </summary>
        private static void TryDeletePartialDownload(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// Without a proxy, ConnectCallback resolves and checks the host again at connect time, so
        /// the socket only reaches addresses that passed the check even if DNS answers change after
        /// the earlier check. With a proxy, the connection goes to the proxy and only the per-hop
        /// check in EnsureSafeDownloadUriAsync applies.
        /// </summary>
        private HttpClient CreateHttpClientWithProxy(string proxyUrl)
        {
            var handler = new SocketsHttpHandler
            {
                AllowAutoRedirect = false
            };

            if (!string.IsNullOrWhiteSpace(proxyUrl))
            {
                // Authenticates to the proxy with the default credentials and sends local
                // addresses through it as well. An invalid proxyUrl throws UriFormatException.
                var proxy = new WebProxy()
                {
                    Address = new Uri(proxyUrl), UseDefaultCredentials = true, BypassProxyOnLocal = false
                };
                handler.Proxy = proxy;
                handler.UseProxy = true;
            }
            else
            {
                handler.ConnectCallback = ConnectWithSsrFProtectionAsync;
            }

            return new HttpClient(handler);
        }

        private static bool TryCreateHttpDownloadUri(string value, out Uri uri)
        {
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri))
            {
                return false;
            }

            return uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                || uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Sends the warning as a Message-type progress entry, then sets the flag so later calls
        /// return early.
        /// </summary>
        private void ReportUnrestrictedFixedPathWarning()
        {
            if (_reportedUnrestrictedFixedPathWarning)
            {
                return;
            }

            _reportedUnrestrictedFixedPathWarning = true;
            _progress.Report(new ProgressMessage(
                "WARNING: FileInsertion fixed local file paths are not restricted by FileInsertion:AllowedLocalRoots or FileInsertion:AllowedUncRoots.",
                _processId,
                ProgressTypes.Message));
        }

        private static string FormatSourceForProgress(string source)
        {
            if (TryCreateHttpDownloadUri(source, out var uri))
            {
                var fileName = Path.GetFileName(uri.LocalPath);
                if (!string.IsNullOrWhiteSpace(fileName))
                {
                    return $"{uri.Scheme}://{uri.Host}/{fileName}";
                }

                return uri.Scheme + "://" + uri.Host + "/";
            }

            return Path.GetFileName(HttpUtility.UrlDecode(source));
        }

        private static bool IsArchiveSource(string filePath)
        {
            // E.g. "4.ZIP" gives "ZIP", which is compared case-insensitively with the
            // ZipFileFormats descriptions.
            var extension = Path.GetExtension(filePath).Replace(".", "");
            return EnumHelper.GetAllValuesAndDescriptions<ZipFileFormats>()
                .Any(p => p.Value.Equals(extension, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Accepts an extension listed in SupportedFileFormats or among the ZipFileFormats
        /// descriptions, ignoring case. A name without an extension throws before the lists are
        /// consulted.
        /// </summary>
        private static void EnsureSupportedSourceExtension(string fileName)
        {
            var extension = Path.GetExtension(fileName).Replace(".", "");
            if (string.IsNullOrWhiteSpace(extension))
            {
                throw new InvalidOperationException($"FileInsertion source '{Path.GetFileName(fileName)}' does not have an allowed file extension.");
            }

            if (EnumHelper.GetAllValues<SupportedFileFormats>()
                    .Any(p => p.Equals(extension, StringComparison.OrdinalIgnoreCase))
                || EnumHelper.GetAllValuesAndDescriptions<ZipFileFormats>()
                    .Any(p => p.Value.Equals(extension, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            throw new InvalidOperationException($"FileInsertion source '{Path.GetFileName(fileName)}' has an unsupported file extension.");
        }

        private static bool IsRedirect(HttpStatusCode statusCode)
        {
            var code = (int)statusCode;
            return code >= 300 && code <= 399;
        }

        /// <summary>
        /// Rejects non-http(s) schemes and URLs carrying user info such as "user:pw@host". The
        /// resolved addresses are discarded; the call is used only for its checks.
        /// </summary>
        private async Task EnsureSafeDownloadUriAsync(Uri uri)
        {
            if (!uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
                !uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"Download URL uses an unsupported scheme: {uri.Scheme}");
            }

            if (!string.IsNullOrWhiteSpace(uri.UserInfo))
            {
                throw new InvalidOperationException("Download URLs with embedded credentials are not allowed.");
            }

            await GetSafeHostAddressesAsync(uri.DnsSafeHost, _ct);
        }

        /// <summary>
        /// Tries the checked addresses in the order returned and hands back the first connected
        /// socket as a NetworkStream that owns it. Only SocketException moves on to the next
        /// address; when all fail, the last one becomes the inner exception.
        /// </summary>
        private static async ValueTask<Stream> ConnectWithSsrFProtectionAsync(
            SocketsHttpConnectionContext context,
            System.Threading.CancellationToken cancellationToken)
        {
            var safeAddresses = await GetSafeHostAddressesAsync(context.DnsEndPoint.Host, cancellationToken);
            SocketException lastSocketException = null;

            foreach (var address in safeAddresses)
            {
                var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp)
                {
                    NoDelay = true
                };

                try
                {
                    await socket.ConnectAsync(new IPEndPoint(address, context.DnsEndPoint.Port), cancellationToken);
                    return new NetworkStream(socket, ownsSocket: true);
                }
                catch (SocketException ex)
                {
                    lastSocketException = ex;
                    socket.Dispose();
                }
            }

            throw new HttpRequestException($"Could not connect to '{context.DnsEndPoint.Host}'.", lastSocketException);
        }

        /// <summary>
        /// Brackets are trimmed from IPv6 literals, e.g. "[::1]" becomes "::1". Literal addresses
        /// are not looked up in DNS. One unsafe address rejects the whole host rather than being
        /// skipped.
        /// </summary>
        private static async Task<IPAddress[]> GetSafeHostAddressesAsync(string host, System.Threading.CancellationToken cancellationToken)
        {
            var normalizedHost = host?.Trim('[', ']');
            if (string.IsNullOrWhiteSpace(normalizedHost))
            {
                throw new InvalidOperationException("Download URL does not contain a host.");
            }

            IPAddress[] addresses;
            if (IPAddress.TryParse(normalizedHost, out var ipAddress))
            {
                addresses = new[] { ipAddress };
            }
            else
            {
                try
                {
                    addresses = await Dns.GetHostAddressesAsync(normalizedHost, cancellationToken);
                }
                catch (SocketException ex)
                {
                    throw new InvalidOperationException($"Download host '{host}' could not be resolved.", ex);
                }
            }

            if (addresses.Length == 0)
            {
                throw new InvalidOperationException($"Download host '{host}' could not be resolved.");
            }

            var unsafeAddress = addresses.FirstOrDefault(IsUnsafeNetworkAddress);
            if (unsafeAddress != null)
            {
                throw new InvalidOperationException($"Downloads from private, local or reserved network addresses are blocked: {host} ({unsafeAddress})");
            }

            return addresses;
        }

        private static bool IsUnsafeNetworkAddress(IPAddress address)
        {
            if (address.IsIPv4MappedToIPv6)
            {
                address = address.MapToIPv4();
            }

            if (IPAddress.IsLoopback(address) ||
                address.Equals(IPAddress.Any) ||
                address.Equals(IPAddress.Broadcast) ||
                address.Equals(IPAddress.IPv6Any) ||
                address.Equals(IPAddress.IPv6None))
            {
                return true;
            }

            if (address.AddressFamily == AddressFamily.InterNetwork)
            {
                var bytes = address.GetAddressBytes();
                return bytes[0] == 0 ||
                       bytes[0] == 10 ||
                       bytes[0] == 127 ||
                       (bytes[0] == 100 && bytes[1] >= 64 && bytes[1] <= 127) ||
                       (bytes[0] == 169 && bytes[1] == 254) ||
                       (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31) ||
                       (bytes[0] == 192 && bytes[1] == 168) ||
                       (bytes[0] == 192 && bytes[1] == 0 && bytes[2] == 0) ||
                       (bytes[0] == 192 && bytes[1] == 0 && bytes[2] == 2) ||
                       (bytes[0] == 198 && (bytes[1] == 18 || bytes[1] == 19)) ||
                       (bytes[0] == 203 && bytes[1] == 0 && bytes[2] == 113) ||
                       bytes[0] >= 224;
            }

            if (address.AddressFamily == AddressFamily.InterNetworkV6)
            {
                var bytes = address.GetAddressBytes();
                // The fc00::/7 test masks the lowest bit of the first byte, e.g. fd12:: gives 0xfd
                // & 0xfe = 0xfc and is blocked. The 2001:db8::/32 prefix is blocked as well.
                return address.IsIPv6LinkLocal ||
                       address.IsIPv6SiteLocal ||
                       address.IsIPv6Multicast ||
                       address.IsIPv6Teredo ||
                       (bytes[0] & 0xfe) == 0xfc ||
                       (bytes[0] == 0x20 && bytes[1] == 0x01 && bytes[2] == 0x0d && bytes[3] == 0xb8);
            }

            // Address families other than IPv4 and IPv6 are treated as unsafe.
            return true;
        }

        /// <summary>
        /// Extracts into a sibling folder named "ZT" plus the archive's base name, e.g. ".../4.zip"
        /// goes to ".../ZT4". A temporary container document receives the extracted entries, and
        /// each entry is marked InsertedFile with empty extraction results.
        /// </summary>
        public List<WorkflowDocument> ProcessZipFile(String fileName, IBaseContentSettings contentSettings)
        {
            _progress.Report(new ProgressMessage("Extracting zip file: " + fileName, _processId));

            var extractPath = Path.Combine(Path.GetDirectoryName(fileName), "ZT" + Path.GetFileNameWithoutExtension(fileName));

            Directory.CreateDirectory(extractPath);

            var doc = new WorkflowDocument(fileName, fileName)
            {
                ExtractionResults = new ExtractionResults()
            };

            var zipExtractor = new ZipExtractor(_progress, _processId, null);

            zipExtractor.ExtractZip(fileName, extractPath, contentSettings, doc);

            foreach (var current in doc.ExportDocuments)
            {
                current.OriginType = OriginTypes.InsertedFile;
                current.ExtractionResults = new ExtractionResults();
            }

            return doc.ExportDocuments;
        }

        /// <summary>
        /// Releases the client passed in or created by the constructor.
        /// </summary>
        public void Dispose()
        {
            _httpClient?.Dispose();
        }
    }
}
