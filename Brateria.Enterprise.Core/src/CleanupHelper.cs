using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Settings;

namespace Brateria.Enterprise.Core
{
    /// <summary>
    /// A download result of a batch (Result_{id}.zip in the batch folder under a workflow's
    /// ProcessResultPath) or another file of such a folder (a zip part).
    /// </summary>
    public class DownloadExportInstance
    {
        public string Path { get; set; }
        public int? ProcessId { get; set; }
        public DateTime LastWriteTime { get; set; }
        public DateTime? LastDownloadTime { get; set; }
        public string LastDownloadUser { get; set; }
        public long Size { get; set; }
        public bool IsDelete { get; set; }
    }

    /// <summary>
    /// A message working folder under the temp folder (account / session / message).
    /// </summary>
    public class WorkingFolderInstance
    {
        public string Path { get; set; }
        public int? ProcessId { get; set; }
        public DateTime LastWriteTime { get; set; }
        public long Size { get; set; }
        public bool IsDelete { get; set; }
    }

    /// <summary>
    /// Finds the download results and working folders of batches and removes those whose batch is
    /// no longer in the Processes table (finished batches move to the statistics). The database
    /// keeps no download log, so LastDownloadTime and LastDownloadUser stay empty.
    /// </summary>
    public class CleanupHelper : ReportDataHandler
    {
        private readonly DataBaseSettings _dbSettings;
        private readonly IProgress<ProgressMessage> _progress;

        public CleanupHelper(DataBaseSettings dbSettings, IProgress<ProgressMessage> progress) : base(null, progress)
        {
            _dbSettings = dbSettings;
            _progress = progress;
        }

        /// <summary>
        /// The Result_*.zip files of the batch folders under the given result paths. With
        /// includeAll (the designer's report) every file is listed, otherwise only the deletable ones.
        /// </summary>
        public List<DownloadExportInstance> GenerateDownloadExportInstances(List<string> resultPaths, bool includeAll)
        {
            return GenerateResultFileInstances(resultPaths, includeAll, true);
        }

        /// <summary>
        /// The other files of the batch folders under the given result paths (parts of a download).
        /// </summary>
        public List<DownloadExportInstance> GenerateDownloadZipPartInstances(List<string> resultPaths, bool includeAll)
        {
            return GenerateResultFileInstances(resultPaths, includeAll, false);
        }

        /// <summary>
        /// The message folders under the temp folder. A folder belongs to the live batch whose
        /// WorkingFolder it is; a folder no live batch uses may be deleted.
        /// </summary>
        public List<WorkingFolderInstance> GenerateWorkingFolderInstances(string tempFolder, bool includeAll)
        {
            var result = new List<WorkingFolderInstance>();
            if (string.IsNullOrWhiteSpace(tempFolder) || !Directory.Exists(tempFolder))
                return result;

            Dictionary<string, int> liveFolders;
            using (var db = GetDbContext(_dbSettings))
            {
                liveFolders = db.Processes.Where(p => p.WorkingFolder != null)
                    .Select(p => new { p.Id, p.WorkingFolder }).ToList()
                    .GroupBy(p => System.IO.Path.GetFullPath(p.WorkingFolder), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);
            }

            foreach (var accountFolder in Directory.GetDirectories(tempFolder))
            {
                foreach (var sessionFolder in Directory.GetDirectories(accountFolder))
                {
                    foreach (var messageFolder in Directory.GetDirectories(sessionFolder))
                    {
                        var info = new DirectoryInfo(messageFolder);
                        int? processId = liveFolders.TryGetValue(info.FullName, out var id) ? id : null;
                        var instance = new WorkingFolderInstance
                        {
                            Path = info.FullName,
                            ProcessId = processId,
                            LastWriteTime = info.LastWriteTime,
                            Size = info.EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length),
                            IsDelete = processId == null
                        };
                        if (includeAll || instance.IsDelete)
                            result.Add(instance);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Deletes the deletable items, then the session and account folders under the temp folder
        /// that are left empty. A failure is reported and the next item follows.
        /// </summary>
        public void Cleanup(List<WorkingFolderInstance> workingFolders, List<DownloadExportInstance> downloadExports, List<DownloadExportInstance> downloadZipParts, string tempFolder)
        {
            foreach (var folder in workingFolders.Where(p => p.IsDelete))
            {
                Try(() => Directory.Delete(folder.Path, true), folder.Path);
            }

            foreach (var file in downloadExports.Concat(downloadZipParts).Where(p => p.IsDelete))
            {
                Try(() => File.Delete(file.Path), file.Path);
                var folder = System.IO.Path.GetDirectoryName(file.Path);
                if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
                    Try(() => Directory.Delete(folder), folder);
            }

            if (string.IsNullOrWhiteSpace(tempFolder) || !Directory.Exists(tempFolder))
                return;

            foreach (var accountFolder in Directory.GetDirectories(tempFolder))
            {
                foreach (var sessionFolder in Directory.GetDirectories(accountFolder).Where(p => !Directory.EnumerateFileSystemEntries(p).Any()))
                {
                    Try(() => Directory.Delete(sessionFolder), sessionFolder);
                }
            }
        }

        private List<DownloadExportInstance> GenerateResultFileInstances(List<string> resultPaths, bool includeAll, bool resultZips)
        {
            var result = new List<DownloadExportInstance>();
            var batchFolders = resultPaths.Where(p => !string.IsNullOrWhiteSpace(p) && Directory.Exists(p))
                .SelectMany(Directory.GetDirectories).ToList();
            if (!batchFolders.Any())
                return result;

            HashSet<int> liveIds;
            using (var db = GetDbContext(_dbSettings))
            {
                liveIds = db.Processes.Select(p => p.Id).ToHashSet();
            }

            foreach (var batchFolder in batchFolders)
            {
                int? processId = int.TryParse(System.IO.Path.GetFileName(batchFolder), out var id) ? id : null;
                foreach (var file in new DirectoryInfo(batchFolder).GetFiles())
                {
                    bool isResultZip = file.Name.StartsWith("Result_", StringComparison.OrdinalIgnoreCase) && file.Extension.Equals(".zip", StringComparison.OrdinalIgnoreCase);
                    if (isResultZip != resultZips)
                        continue;

                    var instance = new DownloadExportInstance
                    {
                        Path = file.FullName,
                        ProcessId = processId,
                        LastWriteTime = file.LastWriteTime,
                        Size = file.Length,
                        IsDelete = processId == null || !liveIds.Contains(processId.Value)
                    };
                    if (includeAll || instance.IsDelete)
                        result.Add(instance);
                }
            }

            return result;
        }

        private void Try(Action action, string path)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                _progress?.Report(new ProgressMessage($"Cleanup of '{path}' failed: {ex.Message}", 0, ProgressTypes.Error));
            }
        }
    }
}
