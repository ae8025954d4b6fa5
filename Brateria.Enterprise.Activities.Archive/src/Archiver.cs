/*
 * Copies a batch's files into the archive folders that an archive profile configures for each kind
 * of file, and records where they landed. Execute runs four passes in a fixed order: original
 * files, the import object, each export document, then the reply message. Each pass builds
 * (source, name) pairs and hands them to ArchiveFiles, which resolves the folder through
 * ArchivePathResolver, applies the prefix, copies the files and can write trigger files. Execute
 * writes the returned target paths back onto the document process. ArchiveMessageError reuses the
 * same pair builders for an error profile and discards the targets. FieldPop is the state they
 * share: Execute assigns it and ArchiveFiles reads it, so ArchiveMessageError uses whatever
 * populator was last assigned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Brateria.Enterprise.Activities.Archive.Settings;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Activities.Archive
{
    /// <summary>
    /// Copies the files of a batch to the archive folders of an archive profile: the original
    /// imported files, the imported object, the exported documents and the reply message. On an
    /// error the error documents are archived instead (ArchiveMessageError).
    /// </summary>
    public class Archiver : IActivity
    {
        /// <summary>
        /// May be null; Report is called with ?., so progress messages are then skipped.
        /// </summary>
        private readonly IProgress<ProgressMessage> _progress;
        private readonly int _processId;
        /// <summary>
        /// Checked before each file copy, so a cancellation stops between files and leaves files
        /// that were already copied in place.
        /// </summary>
        private readonly CancellationToken _ct;

        /// <summary>
        /// Used by ArchiveFiles to convert the folder and the prefix; ArchiveMessageError does not
        /// assign it.
        /// </summary>
        public IFieldPopulator FieldPop { get; set; }

        public Archiver(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
        {
            _progress = progress;
            _processId = processId;
            _ct = ct;
        }

        /// <summary>
        /// Any failure surfaces as an exception, so the method returns true whenever it returns at
        /// all; baseSettings of another type is rejected with an ArgumentException.
        /// </summary>
        public bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop)
        {
            FieldPop = pop;
            var settings = baseSettings as ArchiveSettings
                           ?? throw new ArgumentException("Archiving requires ArchiveSettings.", nameof(baseSettings));

            // The archived names are kept on the documents: {CEArchiveNameOriginals} and
            // {CEArchiveNameExported} give them, and the report cleanup deletes them.
            var originals = ArchiveFiles(docProcess, settings.ArchiveOriginalSettings, OriginalFiles(docProcess), settings.Overwrite);
            // ArchiveFiles returns either nothing or one target per source, in the order of
            // OriginalImportedFiles, so index i belongs to the same document; when originals are
            // not saved the list is empty and nothing is assigned.
            for (var i = 0; i < originals.Count; i++)
                docProcess.OriginalImportedFiles[i].ArchivedOrgPage = originals[i];
            var importObject = ArchiveFiles(docProcess, settings.ArchiveImportObjectSettings, ImportObjectFiles(docProcess), settings.Overwrite);
            // ImportObjectFiles yields at most one file, so only the first target is kept.
            if (importObject.Count > 0)
                docProcess.ArchivedImportObjectFileName = importObject[0];
            foreach (var doc in docProcess.CurrentExportDocuments)
            {
                // Each document gets its own call so that the targets can be attached to that
                // document rather than to the whole batch.
                foreach (var target in ArchiveFiles(docProcess, settings.ArchiveExportedSettings, DocumentFiles(new List<WorkflowDocument> { doc }), settings.Overwrite))
                    doc.ArchivedMedia.Add(new ArchivedDocStruct(target));
            }
            var reply = ArchiveFiles(docProcess, settings.ArchiveMessageReplySettings, ReplyFiles(docProcess), settings.Overwrite);
            if (reply.Count > 0)
                docProcess.ArchivedMessageReplyFileName = reply[0];
            return true;
        }

        /// <summary>
        /// Archives the original files, the imported object and the documents of a batch that
        /// ended in error. Nothing happens without an error archive profile.
        /// </summary>
        public void ArchiveMessageError(IDocumentProcess docProcess, ArchiveSettingsError settings)
        {
            // A default profile counts as not configured.
            if (settings == null || settings.IsDefault)
                return;

            // The targets are not recorded on the documents in the error path.
            ArchiveFiles(docProcess, settings.ArchiveOriginalSettings, OriginalFiles(docProcess), settings.Overwrite);
            ArchiveFiles(docProcess, settings.ArchiveImportObjectSettings, ImportObjectFiles(docProcess), settings.Overwrite);
            ArchiveFiles(docProcess, settings.ArchiveErrorDocumentsSettings, DocumentFiles(docProcess.Attachments), settings.Overwrite);
        }

        private static List<(string Source, string Name)> OriginalFiles(IDocumentProcess docProcess)
        {
            var files = new List<(string, string)>();
            // A null list is treated as empty; only the file-name part of OriginalFileName is
            // kept, so "C:\in\scan.pdf" is archived as "scan.pdf", copied from StoredFullName.
            foreach (var doc in docProcess.OriginalImportedFiles ?? new List<WorkflowDocument>())
            {
                files.Add((doc.StoredFullName, Path.GetFileName(doc.OriginalFileName)));
            }
            return files;
        }

        private static List<(string Source, string Name)> ImportObjectFiles(IDocumentProcess docProcess)
        {
            var files = new List<(string, string)>();
            // The name is the object name plus the source extension: object name "Batch7" with a
            // path ending "obj.xml" gives "Batch7.xml".
            if (!string.IsNullOrEmpty(docProcess.CurrentMainObjectPath) && File.Exists(docProcess.CurrentMainObjectPath))
            {
                files.Add((docProcess.CurrentMainObjectPath, docProcess.CurrentMainObjectName + Path.GetExtension(docProcess.CurrentMainObjectPath)));
            }
            return files;
        }

        private static List<(string Source, string Name)> DocumentFiles(List<WorkflowDocument> documents)
        {
            var files = new List<(string, string)>();
            foreach (var doc in documents ?? new List<WorkflowDocument>())
            {
                // The counter restarts for each document. "invoice.pdf" with media a.tif and b.tif
                // gives invoice_1.tif and invoice_2.tif; with a single media item there is no
                // suffix, giving invoice.tif.
                var i = 0;
                foreach (var med in doc.Media)
                {
                    i++;
                    var name = Path.GetFileNameWithoutExtension(doc.OriginalFileName);
                    if (doc.Media.Count > 1)
                        name += "_" + i;
                    files.Add((med.FileName, name + Path.GetExtension(med.FileName)));
                }
            }
            return files;
        }

        private static List<(string Source, string Name)> ReplyFiles(IDocumentProcess docProcess)
        {
            var files = new List<(string, string)>();
            // The reply keeps its own file name.
            if (!string.IsNullOrEmpty(docProcess.CurrentReplyMessagePath) && File.Exists(docProcess.CurrentReplyMessagePath))
            {
                files.Add((docProcess.CurrentReplyMessagePath, Path.GetFileName(docProcess.CurrentReplyMessagePath)));
            }
            return files;
        }

        /// <summary>
        /// Copies each file to the resolved folder as "prefix_name". A trigger file is written
        /// after each copy when the kind asks for one.
        /// </summary>
        private List<string> ArchiveFiles(IDocumentProcess docProcess, ArchiveTypeSettings typeSettings,
            List<(string Source, string Name)> files, bool overwrite)
        {
            // Returns before touching the disk, so no folder is created when the kind is off or
            // there is nothing to archive.
            var targets = new List<string>();
            if (typeSettings == null || !typeSettings.Save || files.Count == 0)
                return targets;

            // Throws if a dynamic folder resolves outside its static root.
            var folder = ArchivePathResolver.Resolve(typeSettings, FieldPop, docProcess);
            if (!Directory.Exists(folder))
            {
                // With IsRequireFolderExists a missing folder is an error instead of being
                // created.
                if (typeSettings.IsRequireFolderExists)
                    throw new DirectoryNotFoundException($"Archive folder '{folder}' does not exist");
                Directory.CreateDirectory(folder);
            }

            // The prefix is converted in the same mode as the folder. An empty prefix leaves the
            // name unchanged; prefix "B7" with "scan.pdf" gives "B7_scan.pdf".
            var prefix = typeSettings.ParseValuesAsText
                ? FieldPop.ConvertText(typeSettings.FileNamePrefix, docProcess)
                : FieldPop.ConvertPath(typeSettings.FileNamePrefix, docProcess);

            foreach (var (source, name) in files)
            {
                _ct.ThrowIfCancellationRequested();
                var target = Path.Combine(folder, string.IsNullOrEmpty(prefix) ? name : prefix + "_" + name);
                // Files copied earlier in the same call stay in place when this throws.
                if (File.Exists(target) && !overwrite)
                    throw new IOException($"Archive file '{target}' already exists and overwrite is not enabled");

                _progress?.Report(new ProgressMessage("Archiving '" + source + "' to '" + target + "'", _processId, ProgressTypes.Normal));
                File.Copy(source, target, overwrite);
                targets.Add(target);

                if (typeSettings.CreateTrigger)
                {
                    // IsTriggerNoExt replaces the archived file's extension; otherwise the trigger
                    // extension is appended to the full file name.
                    var trigger = typeSettings.IsTriggerNoExt
                        ? Path.ChangeExtension(target, typeSettings.TriggerExtension)
                        : target + typeSettings.TriggerExtension;
                    // The trigger is an empty file written after the copy. Target "x.pdf" with
                    // ".trg" gives "x.trg" when the extension is replaced, and "x.pdf.trg"
                    // otherwise.
                    File.WriteAllText(trigger, "");
                }
            }
            return targets;
        }

        /// <summary>
        /// Holds no resources to release.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
