/*
 * Lists import candidates under a parent folder and carries out the file operations that the
 * import handlers share, using the local file system through System.IO. Items are picked by one of
 * several triggers. A quiet period since the last write, a matching ".rdy" sidecar, an XML file
 * name that matches a regex, or a script class that returns its own batches. Marker files named
 * after an item plus ".imp", ".err", ".erp" or ".bsy" keep that item out of the listings, and the
 * methods at the end of the class create and delete those markers. Most listing methods sort by
 * the account's ImportSortType, use IsFileLocked to skip files that are in use, and keep only
 * entries whose name and parent path match the account's regex patterns.
 */
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Core.Triggers;
using System.Text;
using System.Text.RegularExpressions;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Scripting;
using Brateria.Enterprise.Scripting.Objects;

namespace Brateria.Enterprise.Core.Handlers;

/// <summary>
/// Handler for sources that are plain directories, so Connect and Upload have nothing to do, and
/// the download, move and delete operations map straight onto File and Directory calls.
/// </summary>
public class FileSystemHandler: BaseHandler
{
    /// <summary>
    /// The progress sink, cancellation token and process id go to the base class, which exposes
    /// them here as Progress, Ct and ProcessId.
    /// </summary>
    public FileSystemHandler(IProgress<ProgressMessage> progress, CancellationToken ct, int processId)
        : base(progress, ct, processId)
    {
        HandlerName = "File System";
    }

    public override void Connect(BaseAccountSettings account)
    {
        //No connection needed
    }

    public override List<CEFileInfo> ListFoldersByDateModified(BaseAccountSettings account, string parentFolder)
    {
        var lstAllDirectories = new List<CEFileInfo>();
        // DirectoryInfo does not check that the folder exists, so a missing parentFolder only
        // fails later, when GetDirectories throws DirectoryNotFoundException.
        var parentFolderInfo = new DirectoryInfo(parentFolder);
        var trigger = account.Trigger as TriggerDateModified;
        // Folder listing by date depends on MinSecondsLastModified, so any other trigger type is
        // rejected before the disk is touched.
        if (trigger == null)
        {
            throw new InvalidOperationException("Date modified folder import requires a date modified trigger.");
        }
        // Skips folders whose own name ends in a marker extension, and folders written too
        // recently. For example, with MinSecondsLastModified = 120, a folder last written 90
        // seconds ago is left for a later poll. The Where is deferred, so DateTime.Now is read
        // while the foreach below enumerates.
        var directoryInfos =
            parentFolderInfo.GetDirectories("*",
                    account.ImportRecursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                .Where(p => !p.Extension.Equals(".imp") && 
                            !p.Extension.Equals(".err") && 
                            !p.Extension.Equals(".erp") && 
                            !p.Extension.Equals(".bsy") &&
                            DateTime.Now.Subtract(p.LastWriteTime).TotalSeconds > trigger.MinSecondsLastModified);
        // An ImportSortType other than FileName or DateCreated throws here, before any folder is
        // listed. Each listing method below repeats this switch.
        switch (account.ImportSortType)
        {
            case FileImportSortTypes.FileName:
                directoryInfos = directoryInfos.OrderBy(p => p.Name);
                break;
            case FileImportSortTypes.DateCreated:
                directoryInfos = directoryInfos.OrderBy(p => p.CreationTime);
                break;
            default:
                throw new Exception("Unhandled FileImportSortType: " + account.ImportSortType);
        }

        foreach (var directoryInfo in directoryInfos)
        {
            if (directoryInfo.Parent != null)
            {
                // A folder is skipped while a marker with its name sits next to it in the parent.
                // For example, "C:\in\order1" is skipped if "C:\in\order1.imp" or
                // "C:\in\order1.bsy" exists.
                if (directoryInfo.Parent.GetFiles(directoryInfo.Name + ".imp").Length == 0 &&
                    directoryInfo.Parent.GetFiles(directoryInfo.Name + ".err").Length == 0 &&
                    directoryInfo.Parent.GetFiles(directoryInfo.Name + ".erp").Length == 0 &&
                    directoryInfo.Parent.GetFiles(directoryInfo.Name + ".bsy").Length == 0)
                {
                    FileInfo[] fileInfos;
                    switch (account.ImportSortType)
                    {
                        case FileImportSortTypes.FileName:
                            fileInfos = directoryInfo.GetFiles().OrderBy(p => p.Name).ToArray();
                            break;
                        case FileImportSortTypes.DateCreated:
                            fileInfos = directoryInfo.GetFiles().OrderBy(p => p.CreationTime).ToArray();
                            break;
                        default:
                            throw new Exception("Unhandled FileImportSortType: " + account.ImportSortType);
                    }
                    // Empty folders are never added to the result. They only lead to a message in
                    // the else branch.
                    if (fileInfos.Any())
                    {
                        var lockedFile = false;
                        // Every file is checked, rather than stopping at the first locked one, so
                        // each locked file gets its own message. One locked file is enough to
                        // exclude the whole folder.
                        foreach (var fileInfo in fileInfos)
                        {
                            if (IsFileLocked(fileInfo.FullName))
                            {
                                Progress.Report(new ProgressMessage("Folder has a locked file and will not be processed: " + fileInfo.FullName));
                                lockedFile = true;
                            }
                        }
                        if (lockedFile ==false)
                        {
                            // Size is the sum of the folder's top-level file lengths only. Files
                            // in subfolders are not counted.
                            lstAllDirectories.Add(new CEFileInfo(directoryInfo.FullName)
                            {
                                DateCreated = directoryInfo.CreationTime,
                                DateModified = directoryInfo.LastWriteTime,
                                Size = directoryInfo.EnumerateFiles("*",SearchOption.TopDirectoryOnly).Sum(fi => fi.Length)
                            });
                        }
                    }
                    else
                    {
                        // The same two pattern tests as the final filter, so only empty folders
                        // that would otherwise have been returned are reported.
                        if (Regex.IsMatch(directoryInfo.Name, @"\A(?:" + account.FileNamePattern + @")\z", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(Global.RegexTimeout))
                            && Regex.IsMatch(GetDirectoryNameOrEmpty(directoryInfo.FullName), @"\A" + account.ParentPathPattern + @"\z", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(Global.RegexTimeout)))
                        {
                            Progress.Report(new ProgressMessage("Folder is empty and will be ignored: " + directoryInfo.FullName));
                        }
                    }
                }
            }
        }

        // FileNamePattern is wrapped in \A(?:…)\z, so it must match the whole name.
        // ParentPathPattern is placed between \A and \z and tested against the parent directory
        // path. Both tests ignore case, and either one throws RegexMatchTimeoutException after
        // Global.RegexTimeout milliseconds.
        return lstAllDirectories.Where(
            p => Regex.IsMatch(p.Name, @"\A(?:" + account.FileNamePattern + @")\z", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(Global.RegexTimeout))
            && Regex.IsMatch(GetDirectoryNameOrEmpty(p.FullName), @"\A" + account.ParentPathPattern + @"\z", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(Global.RegexTimeout)))
            .ToList();
    }

    public override List<CEFileInfo> ListFoldersByTriggerSimple(BaseAccountSettings account, string parentFolder)
    {
        var lstAllDirectories = new List<CEFileInfo>();
        var parentFolderInfo = new DirectoryInfo(parentFolder);
        // Each ".rdy" file signals that the folder with the same base name in the same directory
        // is ready. For example, "C:\in\batch1.rdy" releases "C:\in\batch1".
        var fileInfos = parentFolderInfo.GetFiles("*.rdy", account.ImportRecursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
        switch (account.ImportSortType)
        {
            case FileImportSortTypes.FileName:
                fileInfos = fileInfos.OrderBy(p => p.Name).ToArray();
                break;
            case FileImportSortTypes.DateCreated:
                fileInfos = fileInfos.OrderBy(p => p.CreationTime).ToArray();
                break;
            default:
                throw new Exception("Unhandled FileImportSortType: " + account.ImportSortType);
        }

        foreach (var fileInfo in fileInfos)
        {
            if (fileInfo.Directory != null)
            {
                // The base name is passed to GetDirectories as a search pattern. That call returns
                // only subfolders of the ".rdy" file's own directory.
                var directoryInfos = fileInfo.Directory.GetDirectories(Path.GetFileNameWithoutExtension(fileInfo.Name));
                switch (account.ImportSortType)
                {
                    case FileImportSortTypes.FileName:
                        directoryInfos = directoryInfos.OrderBy(p => p.Name).ToArray();
                        break;
                    case FileImportSortTypes.DateCreated:
                        directoryInfos = directoryInfos.OrderBy(p => p.CreationTime).ToArray();
                        break;
                    default:
                        throw new Exception("Unhandled FileImportSortType: " + account.ImportSortType);
                }

                // A folder is taken only when exactly one directory matches. No match, or several
                // matches, means the ".rdy" file is ignored on this poll.
                if (directoryInfos.Length == 1)
                {
                    // The path comes from the folder, but the dates and the size come from the
                    // ".rdy" file.
                    lstAllDirectories.Add(new CEFileInfo(directoryInfos[0].FullName)
                    {
                        DateCreated = fileInfo.CreationTime,
                        DateModified = fileInfo.LastWriteTime,
                        Size = fileInfo.Length
                    });
                }
            }
        }

        return lstAllDirectories.Where(
            p => Regex.IsMatch(p.Name, @"\A(?:" + account.FileNamePattern + @")\z", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(Global.RegexTimeout))
            && Regex.IsMatch(GetDirectoryNameOrEmpty(p.FullName), @"\A" + account.ParentPathPattern + @"\z", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(Global.RegexTimeout)))
            .ToList();
    }

    public override List<CEFileInfo> ListFilesByDateModified(BaseAccountSettings account, string parentFolder)
    {
        List<CEFileInfo> files = new();
        var parentFolderInfo = new DirectoryInfo(parentFolder);

        // FolderAsObject treats the whole parent folder as one item. It is returned completely or
        // not at all.
        if (account.StructureType == StructureTypes.FolderAsObject)
        {
            //For FolderAsObject we need to check if ANY file has Modified time within <...> seconds and if so exclude the whole folder for processing
            var trigger = account.Trigger as TriggerDateModified;
            if (trigger != null)
            {
                // "*.*" with GetFileSystemInfos includes subdirectories, so a recently written
                // subfolder also holds back the whole folder.
                var entries = parentFolderInfo.GetFileSystemInfos("*.*", account.ImportRecursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly).ToList();
                if (!entries.Any())
                {
                    // An empty folder yields an empty list here, so Max below is never called on
                    // an empty sequence.
                    return files;
                }
                var lastModifiedTimeStamp = entries.Max(p => p.LastWriteTime);
                var currentDateTime = DateTime.Now;
                var timeSpan = currentDateTime.Subtract(lastModifiedTimeStamp);
                // Example: if MinSecondsLastModified is 60 and the newest entry was written 30
                // seconds ago, then 30 < 60 and the folder is skipped.
                if (timeSpan.TotalSeconds < trigger.MinSecondsLastModified)
                {
                    Progress.Report(new ProgressMessage("Folder contains files that were recently modified and will be ignored this polling"));
                    // The ".bsy" marker for the folder is the folder path with ".bsy" appended. It
                    // is deleted when the folder is skipped, so it does not stay behind.
                    var moveBsy = parentFolder + ".bsy";
                    if (File.Exists(moveBsy))
                    {
                        File.Delete(moveBsy);
                    }
                    return [];
                }
                switch (account.ImportSortType)
                {
                    case FileImportSortTypes.FileName:
                        entries = entries.OrderBy(p => p.Name).ToList();
                        break;
                    case FileImportSortTypes.DateCreated:
                        entries = entries.OrderBy(p => p.CreationTime).ToList();
                        break;
                    default:
                        throw new Exception("Unhandled FileImportSortType: " + account.ImportSortType);
                }

                // OfType drops the directory entries, so only files become items.
                foreach (var f in entries.OfType<FileInfo>())
                {
                    if (account.PreventLockedFileCheck == false && IsFileLocked(f.FullName))
                    {
                        Progress.Report(new ProgressMessage("File " + f.FullName + " is locked and folder cannot not be processed"));
                        // One locked file discards every file already collected, because the
                        // folder can only be imported as a whole.
                        return [];
                    }
                    // thumbs.db is matched without regard to case and is left out of the item.
                    if (!f.Name.ToLower().Equals("thumbs.db"))
                    {
                        files.Add(new CEFileInfo(f.FullName)
                        {
                            DateCreated = f.CreationTime,
                            DateModified = f.LastWriteTime,
                            Size = f.Length
                        });
                    }

                }

                return files;
            }

            throw new NotSupportedException("Folder as object import requires a date modified trigger.");
        }

        //FileAsObject
        var allEntries = (from p in parentFolderInfo.GetFileSystemInfos("*.*", account.ImportRecursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                           where !p.Attributes.HasFlag(FileAttributes.Directory)
                           where !p.FullName.EndsWith(".rdy", StringComparison.OrdinalIgnoreCase)
                           where !p.FullName.EndsWith("thumbs.db", StringComparison.OrdinalIgnoreCase)
                           select p).ToList();

        // Marker paths lose their last four characters to give the path of the file they mark. For
        // example, "C:\in\a.pdf.err" becomes "C:\in\a.pdf".
        var errFiles = (from p in allEntries
                           where p.FullName.EndsWith(".err", StringComparison.OrdinalIgnoreCase)
                           select p).Select(p => { var fc = p.FullName; return fc.Substring(0, fc.Length - 4); }).ToList();
        var errPermFiles = (from p in allEntries
                               where p.FullName.EndsWith(".erp", StringComparison.OrdinalIgnoreCase)
                               select p).Select(p => { var fi = p.FullName; return fi.Substring(0, fi.Length - 4); }).ToList();
        var bsyFiles = (from p in allEntries
                           where p.FullName.EndsWith(".bsy", StringComparison.OrdinalIgnoreCase)
                           select p).Select(p => { var id = p.FullName; return id.Substring(0, id.Length - 4); }).ToList();
        // The ".imp" paths are kept as dictionary keys for fast lookup, and the values are unused.
        // Add would throw on a repeated key.
        var dictImpFiles = new Dictionary<string, string>();
        foreach (var impFile in (from p in allEntries where p.FullName.EndsWith(".imp", StringComparison.OrdinalIgnoreCase) select p))
        {
            var di = impFile.FullName;
            dictImpFiles.Add(di.Substring(0, di.Length - 4), "");
        }

        // What is left after removing the marker files themselves is every file that could be
        // imported.
        var importFiles = (from p in allEntries
                            where !p.FullName.EndsWith(".bsy", StringComparison.OrdinalIgnoreCase)
                            where !p.FullName.EndsWith(".imp", StringComparison.OrdinalIgnoreCase)
                            where !p.FullName.EndsWith(".err", StringComparison.OrdinalIgnoreCase)
                            where !p.FullName.EndsWith(".erp", StringComparison.OrdinalIgnoreCase)
                            select p).ToList();

        // This total is counted after ".rdy" files, thumbs.db and marker files have been removed.
        Progress.Report(new ProgressMessage("Total files found: " + importFiles.Count));
        Progress.Report(new ProgressMessage("Total .imp files found: " + dictImpFiles.Count));
        Progress.Report(new ProgressMessage("Total .err files found: " + errFiles.Count));
        Progress.Report(new ProgressMessage("Total .erp files found: " + errPermFiles.Count));
        Progress.Report(new ProgressMessage("Total .bsy files found: " + bsyFiles.Count));

        //Remove if in imp state
        var removedFilesInImp = importFiles.RemoveAll(p => dictImpFiles.ContainsKey(p.FullName));

        //Remove if in err state
        var removedFilesInErr = importFiles.RemoveAll(p => errFiles.Contains(p.FullName));
        // Matching uses exact, case-sensitive string equality against FullName, both in these list
        // lookups and in the default dictionary comparer above.
        var removedFilesInErp = importFiles.RemoveAll(p => errPermFiles.Contains(p.FullName));
        var removedFilesInBsy = importFiles.RemoveAll(p => bsyFiles.Contains(p.FullName));

        Progress.Report(new ProgressMessage("Files in .imp state excluded: " + removedFilesInImp));
        Progress.Report(new ProgressMessage("Files in .err state excluded: " + removedFilesInErr));
        Progress.Report(new ProgressMessage("Files in .erp state excluded: " + removedFilesInErp));
        Progress.Report(new ProgressMessage("Files in .bsy state excluded: " + removedFilesInBsy));

        Progress.Report(new ProgressMessage("Unfiltered Files remaining: " + importFiles.Count));

        // The name filter runs before the parent-path filter, so the two reported counts show what
        // each filter removed.
        importFiles.RemoveAll(p => !Regex.IsMatch(p.Name, @"\A(?:" + account.FileNamePattern + @")\z", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(Global.RegexTimeout)));
        Progress.Report(new ProgressMessage("Files remaining after filename filter: " + importFiles.Count));

        importFiles.RemoveAll(p => !Regex.IsMatch(GetDirectoryNameOrEmpty(p.FullName), @"\A" + account.ParentPathPattern + @"\z", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(Global.RegexTimeout)));
        Progress.Report(new ProgressMessage("Files remaining after foldername filter: " + importFiles.Count));

        switch (account.ImportSortType)
        {
            case FileImportSortTypes.FileName:
                importFiles = importFiles.OrderBy(p => p.Name).ToList();
                break;
            case FileImportSortTypes.DateCreated:
                importFiles = importFiles.OrderBy(p => p.CreationTime).ToList();
                break;
            default:
                throw new Exception("Unhandled FileImportSortType: " + account.ImportSortType);
        }
        
        // Opbouwen van paden lijst voor fileinfo
        Progress.Report(new ProgressMessage("Generating CEFileInfos", 0, ProgressTypes.Obsolete));
        // The foreach casts each FileSystemInfo to FileInfo. That cast holds because directories
        // were excluded by the first query.
        foreach (FileInfo f in importFiles)
        {
            // Unlike FolderAsObject, a locked file only skips that one file, and the loop carries
            // on with the rest.
            if (account.PreventLockedFileCheck == false &&IsFileLocked(f.FullName))
            {
                Progress.Report(new ProgressMessage("File is locked and will not be processed: " + f.FullName));
                continue;
            }
            if (!f.Name.Equals("thumbs.db", StringComparison.OrdinalIgnoreCase))
            {
                files.Add(new CEFileInfo(f.FullName)
                {
                    DateCreated = f.CreationTime,
                    DateModified = f.LastWriteTime,
                    Size = f.Length
                });
            }
        }

        Progress.Report(new ProgressMessage("Starting file import", 0, ProgressTypes.Obsolete));
        return files;
    }

    public override List<CEFileInfo> ListFilesByTriggerSimple(BaseAccountSettings account, string parentFolder)
    {
        var lstAllFiles = new List<CEFileInfo>();
        var parentFolderInfo = new DirectoryInfo(parentFolder);
        // Each ".rdy" file releases the file with the same base name in its directory. For
        // example, "C:\in\a.pdf.rdy" releases "C:\in\a.pdf".
        var rdyFileInfos = parentFolderInfo.GetFiles("*.rdy",
            account.ImportRecursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
        
        switch (account.ImportSortType)
        {
            case FileImportSortTypes.FileName:
                rdyFileInfos = rdyFileInfos.OrderBy(p => p.Name).ToArray();
                break;
            case FileImportSortTypes.DateCreated:
                rdyFileInfos = rdyFileInfos.OrderBy(p => p.CreationTime).ToArray();
                break;
            default:
                throw new Exception("Unhandled FileImportSortType: " + account.ImportSortType);
        }

        foreach (var rdyFileInfo in rdyFileInfos)
        {
            if (rdyFileInfo.Directory != null)
            {
                var fileInfos = rdyFileInfo.Directory.GetFiles(Path.GetFileNameWithoutExtension(rdyFileInfo.Name));
                switch (account.ImportSortType)
                {
                    case FileImportSortTypes.FileName:
                        fileInfos = fileInfos.OrderBy(p => p.Name).ToArray();
                        break;
                    case FileImportSortTypes.DateCreated:
                        fileInfos = fileInfos.OrderBy(p => p.CreationTime).ToArray();
                        break;
                    default:
                        throw new Exception("Unhandled FileImportSortType: " + account.ImportSortType);
                }

                // A file is taken only when exactly one file matches the base name. Without a
                // match, the ".rdy" file is ignored on this poll.
                if (fileInfos.Length == 1)
                {
                    // The lock check runs here whether or not PreventLockedFileCheck is set. A
                    // locked file is skipped until a later poll.
                    if (IsFileLocked(fileInfos[0].FullName))
                    {
                        Progress.Report(new ProgressMessage("File is locked and will not be processed: " + fileInfos[0].FullName));
                        continue;
                    }
                    // The path is the matched data file, but the dates and the size are those of
                    // the ".rdy" sidecar.
                    lstAllFiles.Add(new CEFileInfo(fileInfos[0].FullName)
                    {
                        DateCreated = rdyFileInfo.CreationTime,
                        DateModified = rdyFileInfo.LastWriteTime,
                        Size = rdyFileInfo.Length
                    });
                }
            }
        }

        // For FolderAsObject the list is returned without the name and parent-path pattern
        // filters.
        if (account.StructureType == StructureTypes.FolderAsObject)
        {
            return lstAllFiles;
        }

        return lstAllFiles.Where(
                p => Regex.IsMatch(p.Name, @"\A(?:" + account.FileNamePattern + @")\z", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(Global.RegexTimeout))
                     && Regex.IsMatch(GetDirectoryNameOrEmpty(p.FullName), @"\A" + account.ParentPathPattern + @"\z", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(Global.RegexTimeout)))
            .ToList();
    }

    public override List<CEFileInfo> ListFilesByTriggerXml(BaseAccountSettings account, string parentFolder, string triggerRegex, bool isTest)
    {
        var lstAllFiles = new List<CEFileInfo>();
        var parentFolderInfo = new DirectoryInfo(parentFolder);
        var xmlFileInfos = parentFolderInfo.GetFiles("*.xml",
            account.ImportRecursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
        switch (account.ImportSortType)
        {
            case FileImportSortTypes.FileName:
                xmlFileInfos = xmlFileInfos.OrderBy(p => p.Name).ToArray();
                break;
            case FileImportSortTypes.DateCreated:
                xmlFileInfos = xmlFileInfos.OrderBy(p => p.CreationTime).ToArray();
                break;
            default:
                throw new Exception("Unhandled FileImportSortType: " + account.ImportSortType);
        }

        // triggerRegex is tested against the XML name without its extension. It is case-sensitive,
        // not anchored, and has no timeout, so a match anywhere in the name counts.
        foreach (var fileInfo in xmlFileInfos.Where(p => Regex.IsMatch(Path.GetFileNameWithoutExtension(p.Name), triggerRegex)))
        {
            try
            {
                // Locked XML files are skipped and left for a later poll. The XML is returned as
                // the item itself.
                if (IsFileLocked(fileInfo.FullName))
                {
                    Progress.Report(new ProgressMessage("File is locked and will not be processed: " + fileInfo.FullName));
                    continue;
                }
                lstAllFiles.Add(new CEFileInfo(fileInfo.FullName)
                {
                    DateCreated = fileInfo.CreationTime,
                    DateModified = fileInfo.LastWriteTime,
                    Size = fileInfo.Length
                });
            }
            catch (IOException) when (IsFileLocked(fileInfo.FullName))
            {
                // File is locked, skip it
                continue;
            }
        }

        return lstAllFiles;
    }

    /// <summary>
    /// Finds the script class by name in the compiled scripting assembly, runs it on the parent
    /// folder, and passes its batches on unchanged.
    /// </summary>
    public override List<SCFileImportBatch> ListFilesByScript(BaseAccountSettings account, string parentFolder, string scriptClass, bool isTest)
    {
        if (string.IsNullOrWhiteSpace(scriptClass))
        {
            throw new Exception("Script FileImport has no configured script class");
        }
        
        Type? scriptType = null;
        // In the service process, the assembly comes from ScriptHandler, and .Result blocks until
        // it has been compiled. Elsewhere, it must already be loaded in the AppDomain, and it is
        // found by a full name that contains LoadedConfigId.
        if (Brateria.Enterprise.Common.Global.ExecutingAssembly == ExecutingAssembly.Service)
        {
            var scriptHandlerAssembly = ScriptHandler.GetCompilationAssembly(Ct).Result; //Only load the scripting dll when needed, because of startup issues when Telerik License wasnt active yet
            // The first exported type whose simple name equals scriptClass, ignoring case, is
            // used. The namespace is not compared.
            scriptType = scriptHandlerAssembly.ExportedTypes.FirstOrDefault(p => p.Name.Equals(scriptClass,StringComparison.InvariantCultureIgnoreCase));
        }
        else
        {
            var scriptHandlerAssembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(p => (p.FullName != null && p.FullName.Contains(Brateria.Enterprise.Common.Global.LoadedConfigId.ToString()))) ?? throw new Exception("ScriptHandler assembly was not loaded");
            scriptType = scriptHandlerAssembly.ExportedTypes.FirstOrDefault(p => p.Name.Equals(scriptClass,StringComparison.InvariantCultureIgnoreCase));
        }

        if (scriptType == null)
        {
            throw new Exception($"Script FileImport '{scriptClass}' has no corresponding class in scripting solution");
        }

        // CreateInstance needs a public parameterless constructor. A type that does not derive
        // from FileImportScriptBase is rejected here.
        if (Activator.CreateInstance(scriptType) is not FileImportScriptBase scriptInstance)
        {
            throw new InvalidOperationException($"Script FileImport '{scriptClass}' must inherit from {nameof(FileImportScriptBase)}.");
        }

        // Both log delegates forward to the same progress sink. LogInfo messages are tagged
        // ProgressTypes.Obsolete and LogMsg messages keep the default type.
        scriptInstance.LogInfo = (s => { Progress.Report(new ProgressMessage(s, ProcessId, ProgressTypes.Obsolete)); });
        scriptInstance.LogMsg = (s => { Progress.Report(new ProgressMessage(s, ProcessId)); });
        // The handler's cancellation token is handed to the script before ImportFiles runs.
        scriptInstance.CancellationToken = Ct;

        var result = scriptInstance.ImportFiles(parentFolder);
        if (result == null)
        {
            throw new InvalidOperationException($"Script FileImport '{scriptClass}' returned no batches.");
        }

        return result;
    }

    /// <summary>
    /// Path.GetDirectoryName returns null for a root path, so the parent-path regex is tested
    /// against "" instead.
    /// </summary>
    private static string GetDirectoryNameOrEmpty(string path) => Path.GetDirectoryName(path) ?? string.Empty;

    public override void Upload(string fileName, string fileContent)
    {
        //No upload needed
        //Completed files are normally stored with a different name
    }

    /// <summary>
    /// File.Open with FileMode.Open asks for read and write access with no sharing, so any other
    /// open handle makes it throw IOException. Up to four attempts are made, with 100 ms pauses in
    /// between, which adds about 300 ms per locked file. The result is true only if the last
    /// attempt fails and the file still exists.
    /// </summary>
    public bool IsFileLocked(string filePath)
    {
        var retryCount = 0;

        while (true)
        {
            try
            {
                using (_ = File.Open(filePath, FileMode.Open))
                {
                }

                break;
            }
            catch (IOException)
            {
                if (retryCount < 3)
                {
                    retryCount++;
                    Thread.Sleep(100);
                }
                else
                {
                    // A missing file raises FileNotFoundException, which is an IOException. After
                    // the retries it returns false here, so a file that has vanished does not
                    // count as locked. Exceptions other than IOException are not caught.
                    return File.Exists(filePath);
                }
            }
        }

        return false;
    }

    public override void DownloadFile(CEFileInfo file, string targetFile)
    {
        // File.Copy without the overwrite flag throws if targetFile already exists.
        File.Copy(file.FullName, targetFile);
    }

    public override void MoveFile(string file, string targetFile)
    {
        // A missing source file is silently ignored. An existing targetFile makes File.Move throw.
        if (File.Exists(file))
        {
            File.Move(file, targetFile);
        }
    }

    public override void DeleteFile(string file)
    {
        File.Delete(file);
    }

    public override void DeleteFolder(string file)
    {
        // The folder is deleted recursively, together with everything inside it.
        Directory.Delete(file, true);
    }

    /// <summary>
    /// Path.ChangeExtension replaces only the last extension. For example, "C:\in\a.pdf.bsy" gives
    /// "C:\in\a.pdf.imp" and "C:\in\a.pdf.err". The ".bsy", ".imp" and ".err" markers are removed
    /// if they are present, and ".erp" markers are not touched.
    /// </summary>
    protected internal override void ClearStateFiles(string bsyFileName)
    {
        if (File.Exists(Path.ChangeExtension(bsyFileName, "bsy")))
        {
            File.Delete(Path.ChangeExtension(bsyFileName, "bsy"));
        }
        if (File.Exists(Path.ChangeExtension(bsyFileName, "imp")))
        {
            File.Delete(Path.ChangeExtension(bsyFileName, "imp"));
        }
        if (File.Exists(Path.ChangeExtension(bsyFileName, "err")))
        {
            File.Delete(Path.ChangeExtension(bsyFileName, "err"));
        }
    }

    protected internal override void GenerateBsyFile(string bsyFileName)
    {
        // File.Create makes an empty file, or empties an existing one, and disposing it at once
        // releases the handle so the marker can be deleted later.
        using (File.Create(bsyFileName)) // create BSY file
        {
        }
    }

    protected internal override void GenerateErrFile(string errFileName, string errText)
    {
        // Overwrites any existing file and writes the text as UTF-16 with a byte-order mark.
        File.WriteAllText(errFileName, errText, Encoding.Unicode);   // create ERR file
    }
}
