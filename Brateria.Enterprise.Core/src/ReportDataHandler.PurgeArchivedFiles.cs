/*
 * Deletes archived files on disk for stats processes that started on or before a cutoff set by
 * settings.PurgeMonths, and records the result on the PurgeHistory passed in. PurgeArchivedFiles
 * loads the processes with their export batches and documents in one eager query. It then hands
 * each file path to DeleteFile, which adds one to the count only for a file that existed and was
 * removed. Cancellation through _ct is checked per process and per document, and returns the
 * partial count without touching history. Any failure is folded, with its inner exceptions, into
 * history.PurgeNote and rethrown as UpdateDbException.
 */
using Microsoft.EntityFrameworkCore;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Exceptions;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Structures;
using System;
using System.IO;
using System.Linq;

namespace Brateria.Enterprise.Core
{
    public partial class ReportDataHandler
    {
        #region PurgeArchivedFiles
        /// <summary>
        /// Purges the archived files.
        /// </summary>
        /// <param name="dbSettings">The database settings.</param>
        /// <param name="pId">The p identifier.</param>
        /// <param name="settings">The settings.</param>
        /// <param name="history">The history.</param>
        /// <returns></returns>
        /// <exception cref="UpdateDbException"></exception>
        public int PurgeArchivedFiles(DataBaseSettings dbSettings, int pId, ArchivePurgeSettings settings, PurgeHistory history)
        {
            // Nothing runs when neither purge flag is set or cancellation was already requested,
            // and history is left unchanged in that case.
            if ((!settings.IsPurgeArchivedFiles && !settings.IsPurgeArchivedMessage) || _ct.IsCancellationRequested)
                return 0;

            _progress.Report(new ProgressMessage(String.Format("Initiating archived files purge"),
                0, ProgressTypes.Obsolete));
            try
            {
                int deletedFiles = 0;
                // The context is disposed as soon as the loops end, before history and progress
                // are updated.
                using (var context = GetDbContext(dbSettings, dbSettings.ConnectionString + ";MultipleActiveResultSets=True"))
                {
                    // Worked example: PurgeMonths 6, run on 15 March local time, gives a cutoff of
                    // 15 September of the previous year. A negative PurgeMonths would move the
                    // cutoff into the future.
                    var baselineDate = DateTime.Now.AddMonths(settings.PurgeMonths * -1);

                    // Include and ThenInclude fill batches and their docs along with each process,
                    // and ToList materializes every matching process before any file is deleted.
                    var statsResults = context.StatsProcesses
                        .Where(p => p.StartProcessTime <= baselineDate)
                        .Include(p => p.StatsExportBatches)
                        .ThenInclude(q => q.StatsExportDocs)
                        .ToList();

                    foreach (var sp in statsResults)
                    {
                        if (_ct.IsCancellationRequested)
                            return deletedFiles;

                        // The body of this foreach is the single if statement below, so each batch
                        // is null-checked on its own.
                        foreach (var sb in sp.StatsExportBatches)

                        if (sb != null)
                        {
                            if (sb.StatsExportDocs != null)
                            {
                                foreach (var doc in sb.StatsExportDocs)
                                {
                                    // A cancelled run returns here with the count so far, leaving
                                    // history.PurgeSuccess and FilesPurged unset.
                                    if (_ct.IsCancellationRequested)
                                        return deletedFiles;

                                    if (settings.IsPurgeArchivedFiles)
                                    {
                                        // One query per document fetches the archived copies whose
                                        // BaseDocStructId points at it, and these are deleted
                                        // before the document's own ArchivedOrgPage.
                                        var archivedDocStructs = context.ArchivedDocStructs.Where(d => d.BaseDocStructId == doc.Id).ToList();
                                        foreach (var archivedDocStruct in archivedDocStructs)
                                        {
                                            deletedFiles += DeleteFile(archivedDocStruct.ArchivedDoc, settings);
                                        }
                                        deletedFiles += DeleteFile(doc.ArchivedOrgPage, settings);
                                    }
                                }

                                // The batch's message file is removed once per batch, after its
                                // docs, and only when the batch's doc collection is non-null.
                                if (settings.IsPurgeArchivedMessage)
                                {
                                    deletedFiles += DeleteFile(sb.ArchivedMessageFileName, settings);
                                }
                            }
                        }
                    }

                }

                history.PurgeSuccess = true;
                history.FilesPurged = deletedFiles;
                _progress.Report(new ProgressMessage(String.Format("Files purged: " + deletedFiles),
                    0, ProgressTypes.Obsolete));
                return deletedFiles;
            }
            catch (Exception ex)
            {
                string errMsg = ex.Message;
                // Each inner level appends its full ToString text, stack trace included, so two
                // nested exceptions add two InnerException sections to the note.
                while (ex.InnerException != null)
                {
                    errMsg += $"\n\rInnerException: {ex.InnerException}";
                    ex = ex.InnerException;
                }
                history.PurgeSuccess = false;
                history.PurgeNote = errMsg;
                throw new UpdateDbException(errMsg);
            }
        }

        /// <summary>
        /// Deletes the file.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="settings">The settings.</param>
        /// <returns></returns>
        private int DeleteFile(string fileName, ArchivePurgeSettings settings)
        {
            // A null, empty or missing path counts as 0 rather than an error. Exceptions from
            // File.Delete propagate to the caller's catch block. The settings argument is not
            // read.
            if (!string.IsNullOrEmpty(fileName) && File.Exists(fileName))
            {
                File.Delete(fileName);
                return 1;
            }
            return 0;
        }
        #endregion
        private sealed class ServiceProcessSelection
        {
            public Common.Structures.Process Process { get; set; }
            public int Category { get; set; }
        }
    }
}
