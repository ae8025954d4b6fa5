/*
 * Exposes a document process to scripts: Initialize stores the host's IDocumentProcess, and nearly
 * every member then reads, writes or calls through to it, wrapping results in SC* types.
 * Collection properties build a fresh read-only list of new wrappers on every read, so they are
 * snapshots and not live views. Inserting a file copies it into InsertedFilesFolder under a name
 * derived from how many entries the folder already holds, adds a WorkflowDocument, and then bumps
 * the per-activity inserted-file counter through RegisterInsertedDocument. Initialize has to run
 * first, because most members dereference DocProcess without a null check. Field-result lookups
 * match field names case-insensitively.
 */
using System;
using System.Collections.Generic;

using System.IO;

using System.Linq;

using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Scripting.Objects
{
    public class SCProcess
    {
        /// <summary>
        /// Set only by Initialize; stays null until then.
        /// </summary>
        internal IDocumentProcess DocProcess { get; set; }

        public void Initialize(object o)
        {
            // The "as" cast gives null instead of throwing when the argument is not an
            // IDocumentProcess, so a wrong argument only surfaces later as a
            // NullReferenceException from the members that use DocProcess.
            this.DocProcess = o as IDocumentProcess;
        }

        /// <summary>
        /// Treats InsertedFilesCount as a parallel array indexed by each activity's position in
        /// IndependantActivities. Example: activities [A, B, C] with current activity B gives index
        /// 1, so counts[1] goes up by one. It does nothing when either collection is null or the
        /// current activity is not found.
        /// </summary>
        private void RegisterInsertedDocument()
        {
            var activities = DocProcess?.ISelectedWorkflow?.IndependantActivities;
            var counts = DocProcess?.InsertedFilesCount;
            if (activities == null || counts == null) return;

            // Mutate document count for current activity
            var currentActivityIndex = activities.FindIndex(p => p.Id == DocProcess.CurrentActivityId);
            // FindIndex returns -1 when no activity matches, and the array may be shorter than the
            // list, so both bounds are checked before incrementing.
            if (currentActivityIndex >= 0 && currentActivityIndex < counts.Length) counts[currentActivityIndex]++;
        }

        public string Version => DocProcess.Version;

        public Guid ConfigId => DocProcess.ConfigId;

        /// <summary>
        /// Returns null when the process has no account, otherwise a new wrapper on every read.
        /// </summary>
        public SCAccount Account => DocProcess.Account == null ? null : new SCAccount { Account = DocProcess.Account };

        /// <summary>
        /// Read from the static Global state, not from the wrapped process.
        /// </summary>
        public int ActiveServiceId => Global.ActiveServiceId;

        public string ProcessTag1
        {
            get => DocProcess.ProcessTag1;
            set => DocProcess.ProcessTag1 = value;
        }

        public string ProcessTag2
        {
            get => DocProcess.ProcessTag2;
            set => DocProcess.ProcessTag2 = value;
        }

        public string ProcessTag3
        {
            get => DocProcess.ProcessTag3;
            set => DocProcess.ProcessTag3 = value;
        }

        public string ProcessTag4
        {
            get => DocProcess.ProcessTag4;
            set => DocProcess.ProcessTag4 = value;
        }

        public string ProcessTag5
        {
            get => DocProcess.ProcessTag5;
            set => DocProcess.ProcessTag5 = value;
        }

        public string ProcessTagDescription
        {
            get => DocProcess.ProcessTagDescription;
            set => DocProcess.ProcessTagDescription = value;
        }

        public string ProcessIdExternal => DocProcess.ProcessIdExternal;

        public string ProcessCaseIdExternal => DocProcess.ProcessCaseIdExternal;

        public string ProcessNameExternal => DocProcess.ProcessNameExternal;

        /// <summary>
        /// Maps onto the process's PartialValidationPrevention flag.
        /// </summary>
        public bool PreventPartialRelease
        {
            get => DocProcess.PartialValidationPrevention;
            set => DocProcess.PartialValidationPrevention = value;
        }

        public int LicenseCount => DocProcess.DocLicenseCount;

        public int LicenseCountPages => DocProcess.AnoPageLicenseCount;

        public int LicenseCountAdvanced => DocProcess.AdvLicenseCount;

        public int PageCount => DocProcess.PageCount;

        /// <summary>
        /// Yields only the type names, in the process's order, as a new list per read.
        /// </summary>
        public IReadOnlyCollection<string> AssignableDocumentTypes => DocProcess.AssignableDocumentTypes.Select(p => p.Name).ToList().AsReadOnly();

        /// <summary>
        /// The name is checked case-insensitively against the assignable types, but the caller's
        /// spelling, not the matched type's name, is what is passed on to ReclassifyDoc.
        /// </summary>
        public void ReclassifyDocument(SCDocument document, string docTypeName, bool removeExistingTypes = true)
        {
            var type = DocProcess.AssignableDocumentTypes.FirstOrDefault(p => p.Name.Equals(docTypeName, StringComparison.InvariantCultureIgnoreCase));
            if (type == null) throw new ScriptException("Document reclassification failed: Document type '" + docTypeName + "' is not available for this document");
            DocProcess.ReclassifyDoc(document.Document, docTypeName, removeExistingTypes, null);
        }

        /// <summary>
        /// The copy's name is the folder's current entry count plus the source extension. Example:
        /// with 3 entries present, "scan.PDF" is stored as "3.PDF", while the document keeps
        /// "scan.PDF" as its display name. Subfolders are counted as entries too.
        /// </summary>
        public void AddDocumentWithFile(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) throw new ScriptException("Adding file to document failed: File '" + filePath + "' does not exist");

            var count = new DirectoryInfo(InsertedFilesFolder).GetFileSystemInfos().Count();
            string fileName = Path.Combine(InsertedFilesFolder, count + Path.GetExtension(filePath));
            // File.Copy without overwrite throws if the target name already exists; in that case
            // no document is added and no counter changes.
            File.Copy(filePath, fileName);

            DocProcess.Attachments.Add(new WorkflowDocument(Path.GetFileName(filePath), fileName) { OriginType = OriginTypes.InsertedFile, ExtractionResults = new ExtractionResults() });
            RegisterInsertedDocument();
        }

        /// <summary>
        /// Same copy and registration steps as AddDocumentWithFile, but the new document goes to
        /// the given position among the top-level attachments instead of the end.
        /// </summary>
        public void InsertDocumentWithFile(string filePath, int index)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) throw new ScriptException("Adding file to document failed: File '" + filePath + "' does not exist");

            var count = new DirectoryInfo(InsertedFilesFolder).GetFileSystemInfos().Count();
            string fileName = Path.Combine(InsertedFilesFolder, count + Path.GetExtension(filePath));
            File.Copy(filePath, fileName);

            DocProcess.Attachments.Insert(index, new WorkflowDocument(Path.GetFileName(filePath), fileName) { OriginType = OriginTypes.InsertedFile, ExtractionResults = new ExtractionResults() });
            RegisterInsertedDocument();
        }

        public void RemoveDocument(SCDocument doc, bool removeEmptyParent = true)
        {
            // Whether an empty parent is removed is left to the process; the flag is passed
            // through unchanged.
            DocProcess.RemoveDocument(doc.Document, removeEmptyParent);
        }

        /// <summary>
        /// Builds a child of an existing document rather than a top-level attachment: the copied
        /// file gets the process's usual inserted-file naming, the child takes over the parent's
        /// type, field, mail and separation data, and it is appended to the parent's Children. The
        /// inserted-file counter for the current activity is still incremented.
        /// </summary>
        public SCDocument AddDocumentWithFileToParent(string filePath, SCDocument parent)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) throw new ScriptException("Generating document failed: File '" + filePath + "' does not exist");

            var count = new DirectoryInfo(InsertedFilesFolder).GetFileSystemInfos().Count();
            string fileName = Path.Combine(InsertedFilesFolder, count + Path.GetExtension(filePath));
            File.Copy(filePath, fileName);

            var child = new WorkflowDocument(Path.GetFileName(filePath), fileName) { OriginType = OriginTypes.InsertedFile, ExtractionResults = new ExtractionResults() };
            child.Parent = parent.Document;

            child.DocumentTypes = parent.Document.DocumentTypes;
            child.AnnotationOutputData = parent.Document.AnnotationOutputData;
            child.DynamicFields = parent.Document.DynamicFields;
            child.ImportFields = parent.Document.ImportFields;
            child.MailAttachmentType = parent.Document.MailAttachmentType;
            child.MessageCC = parent.Document.MessageCC;
            child.MessageFrom = parent.Document.MessageFrom;
            child.MessageDateReceived = parent.Document.MessageDateReceived;
            child.MessageID = parent.Document.MessageID;
            child.MessageTo = parent.Document.MessageTo;
            // Taken from the wrapper's OriginalFileName property, unlike the neighbouring values,
            // which come from parent.Document.
            child.OriginalFileName = parent.OriginalFileName;
            // Falls back to the parent's stored file path when the parent has no original object
            // file name of its own.
            child.OriginalObjectFileName = string.IsNullOrWhiteSpace(parent.Document.OriginalObjectFileName) ? parent.Document.StoredFullName : parent.Document.OriginalObjectFileName;
            child.RemovedZones = parent.Document.RemovedZones;
            child.SeparationData = parent.Document.SeparationData;
            child.Subject = parent.Document.Subject;

            parent.Document.Children.Add(child);
            RegisterInsertedDocument();

            return new SCDocument(child);
        }

        /// <summary>
        /// Stores the image next to the medium's file, not in InsertedFilesFolder, although the
        /// numbering still counts that folder. Example: medium "dir\page.tif" with 7 inserted
        /// entries gives "dir\page_vc_&lt;new guid&gt;_00007.jpg". The extension is always .jpg
        /// whatever the source format, and no inserted-file counter is touched.
        /// </summary>
        public void AddValidationImage(string filePath, int index, SCMedium medium)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) throw new ScriptException("Adding validation image failed: File '" + filePath + "' does not exist");

            var count = new DirectoryInfo(InsertedFilesFolder).GetFileSystemInfos().Count();
            // PadLeft only pads, so counts of six digits or more are kept whole; the GUID keeps
            // names distinct even when the count repeats.
            string fileName = Path.Combine(Path.GetDirectoryName(medium.FileName), Path.GetFileNameWithoutExtension(medium.FileName) + "_vc_" + Guid.NewGuid() + "_" + count.ToString().PadLeft(5, '0') + ".jpg");
            File.Copy(filePath, fileName);

            medium.Medium.ValidationPages.Add(new ValidationPage(fileName, index));
        }

        public IReadOnlyCollection<string> CurrentDocumentTypes => DocProcess.CurrentDocumentTypes.Select(p => p.Name).ToList().AsReadOnly();

        /// <summary>
        /// This and the following document lists each map one process collection to new SCDocument
        /// wrappers: ParentDocuments is the top-level Attachments list, and the Documents* and
        /// DocumentsAssigned* variants map to the process's export-document lists.
        /// </summary>
        public IReadOnlyCollection<SCDocument> OriginalImportedFiles => DocProcess.OriginalImportedFiles.Select(p => new SCDocument { Document = p }).ToList().AsReadOnly();

        public IReadOnlyCollection<SCDocument> DocumentsAll => DocProcess.AllExportDocumentsAll.Select(p => new SCDocument { Document = p }).ToList().AsReadOnly();

        public IReadOnlyCollection<SCDocument> Documents => DocProcess.AllExportDocuments.Select(p => new SCDocument { Document = p }).ToList().AsReadOnly();

        public IReadOnlyCollection<SCDocument> DocumentsError => DocProcess.AllExportDocumentsError.Select(p => new SCDocument { Document = p }).ToList().AsReadOnly();

        public IReadOnlyCollection<SCDocument> DocumentsExcluded => DocProcess.AllExportDocumentsExcluded.Select(p => new SCDocument { Document = p }).ToList().AsReadOnly();

        public IReadOnlyCollection<SCDocument> AllDocumentsAllLevels => DocProcess.AllDocumentsAllLevels.Select(p => new SCDocument { Document = p }).ToList().AsReadOnly();

        public IReadOnlyCollection<SCDocument> ParentDocuments => DocProcess.Attachments.Select(p => new SCDocument { Document = p }).ToList().AsReadOnly();

        public IReadOnlyCollection<SCDocument> DocumentsAssigned => DocProcess.CurrentExportDocuments.Select(p => new SCDocument { Document = p }).ToList().AsReadOnly();

        public IReadOnlyCollection<SCDocument> DocumentsAssignedAll => DocProcess.CurrentExportDocumentsAll.Select(p => new SCDocument { Document = p }).ToList().AsReadOnly();

        public string CurrentMainObjectPath => DocProcess.CurrentMainObjectPath;

        public int ProcessId => DocProcess.ProcessId;

        public string AttachmentWorkingFolder => DocProcess.AttachmentWorkingFolder;

        public string InsertedFilesFolder => DocProcess.InsertedFilesFolder;

        public SCDocument SelectedDocument
        {
            // Assigning null clears the process's selection; reading returns a new wrapper, or
            // null when nothing is selected.
            get => DocProcess.SelectedDocument == null ? null : new SCDocument { Document = DocProcess.SelectedDocument };
            set => DocProcess.SelectedDocument = value?.Document;
        }

        public string ArchivedImportObjectFileName => DocProcess.ArchivedImportObjectFileName;

        /// <summary>
        /// Always returns a wrapper, even if the process Info is null.
        /// </summary>
        public SCImportInfo ImportInfo => new SCImportInfo { Info = DocProcess.Info };

        public string MessageUniqueUri
        {
            get => DocProcess.UniqueUri;
            set => DocProcess.UniqueUri = value;
        }

        public SCFinalizeLogic? FinalizationLogic
        {
            // Converts between the two enum types by numeric value; assigning null makes the cast
            // to the non-nullable FinalizeLogic throw InvalidOperationException.
            get => (SCFinalizeLogic?)DocProcess.OverrideFinalizationLogic;
            set => DocProcess.OverrideFinalizationLogic = (FinalizeLogic)value;
        }

        public string MailFolderProcessedOverride
        {
            get => DocProcess.OverrideMailTargetFolderProcessedPath;
            set => DocProcess.OverrideMailTargetFolderProcessedPath = value;
        }

        public string MailFolderErrorOverride
        {
            get => DocProcess.OverrideMailTargetFolderErrorPath;
            set => DocProcess.OverrideMailTargetFolderErrorPath = value;
        }

        public string MailFolderProcessing => DocProcess.MailTargetFolderProcessingPath;

        public IReadOnlyCollection<SCImportField> ImportBatchFields => DocProcess.ImportBatchFields.Select(p => new SCImportField { Field = p }).ToList().AsReadOnly();

        /// <summary>
        /// A process without extraction results yields an empty collection instead of null.
        /// </summary>
        public IReadOnlyCollection<SCExtractionResult> ExtractionResults => ((DocProcess.ExtractionResults == null) ? new List<IExtractionResult>() : DocProcess.ExtractionResults.Results).Select(p => new SCExtractionResult { ExtractionResult = p }).ToList().AsReadOnly();
        /// <summary>
        /// The clone receives a new DocumentId but is not attached to the process; pass it to
        /// AddDocument or another insertion method to make it part of the batch.
        /// </summary>
        public SCDocument DuplicateDocument(SCDocument document)
        {
            var newDocType = ObjectCopier.Clone(document.Document);
            newDocType.DocumentId = Guid.NewGuid();
            return new SCDocument(newDocType);
        }

        /// <summary>
        /// Appends an already built document and counts it like a file insert for the current
        /// activity.
        /// </summary>
        public void AddDocument(SCDocument document)
        {
            DocProcess.Attachments.Add(document.Document);
            RegisterInsertedDocument();
        }

        /// <summary>
        /// A missing field yields null when running in the designer and throws ScriptException at
        /// run time.
        /// </summary>
        public SCExtractionResult GetFieldResultByName(string name)
        {
            var extractionResults = (DocProcess.ExtractionResults == null) ? new List<IExtractionResult>() : DocProcess.ExtractionResults.Results;
            var result = extractionResults.FirstOrDefault(p => p.ExtractionField.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase));
            if (result != null) return new SCExtractionResult { ExtractionResult = result };

            // Field is not present in batch field results; report result depending on execution
            if (Global.ExecutingAssembly == ExecutingAssembly.Designer) return null;
            throw new ScriptException("Batchfield '" + name + "' does not exist");
        }

        /// <summary>
        /// A null or empty index list returns an empty list without checking the document.
        /// Otherwise exactly one medium is required, and its extension is lower-cased first, so
        /// ".PDF" and ".TIF" pass. Failures throw a plain Exception, not ScriptException.
        /// </summary>
        public List<int> RemoveDocumentPages(SCDocument document, List<int> pageIndices)
        {
            if (pageIndices == null || !pageIndices.Any()) return new List<int>();
            if (document.Media.Count != 1) throw new Exception("Page removal requires 1 file as media");

            List<int> resultingPageIndices;
            var extension = Path.GetExtension(document.Media.First().FileName.ToLower());
            if (extension == ".pdf" || extension == ".tiff" || extension == ".tif") resultingPageIndices = DocProcess.RemoveDocumentPages(document.Document, pageIndices);
            else throw new Exception("Page removal requires document media to be TIF or PDF");

            return resultingPageIndices;
        }

        /// <summary>
        /// Returns the document's existing result for the field if one matches case-insensitively;
        /// only otherwise does the process generate a new one.
        /// </summary>
        public SCExtractionResult GenerateDocumentFieldResult(SCDocument document, string name)
        {
            // Get an existing result
            var extractionResults = (document.Document.ExtractionResults == null) ? new List<IExtractionResult>() : document.Document.ExtractionResults.Results;
            var result = extractionResults.FirstOrDefault(p => p.ExtractionField.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase));
            if (result != null) return new SCExtractionResult { ExtractionResult = result };

            // Generate new
            return new SCExtractionResult { ExtractionResult = DocProcess.GenerateDocumentFieldResult(document.Document, name) };
        }

        /// <summary>
        /// Same get-or-create pattern as GenerateDocumentFieldResult, applied to the process's
        /// batch-level results.
        /// </summary>
        public SCExtractionResult GenerateBatchFieldResult(string name)
        {
            // Get an existing result
            var extractionResults = (DocProcess.ExtractionResults == null) ? new List<IExtractionResult>() : DocProcess.ExtractionResults.Results;
            var result = extractionResults.FirstOrDefault(p => p.ExtractionField.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase));
            if (result != null) return new SCExtractionResult { ExtractionResult = result };

            // Generate new
            return new SCExtractionResult { ExtractionResult = DocProcess.GenerateBatchFieldResult(name) };
        }

        /// <summary>
        /// Merges by mutating the first alternative that has a Line, which need not be
        /// alternatives[0], and returns its original wrapper. If no alternative has a Line, the Min
        /// call further down throws InvalidOperationException on the empty sequence.
        /// </summary>
        public SCAlternative MergeAlternatives(List<SCAlternative> alternatives)
        {
            var alts = alternatives.Where(p => p.Alternative.Line != null).Select(p => p.Alternative).ToList();

            // Return the only alternative immediately
            if (alts.Count == 1) return alternatives.First(p => p.Alternative == alts[0]);

            // Generate a merged alternative
            if (alts.Any(p => p.MediaIndex != alts[0].MediaIndex || p.PageIndex != alts[0].PageIndex)) throw new Exception("MergeAlternatives requires all alternatives to belong to the same medium and page");
            // Bounding box of all lines. Example: (left 10, top 20, right 110, bottom 40) and
            // (left 120, top 22, right 200, bottom 42) give left 10, top 20, right 200, bottom 42,
            // so the merged word is 190 wide and 22 high.
            double left = alts.Min(p => p.Line.Left);
            double top = alts.Min(p => p.Line.Top);
            double right = alts.Max(p => p.Line.Right);
            double bottom = alts.Max(p => p.Line.Bottom);

            // Not a copy: the template's Words and Value are overwritten below, so the caller's
            // alternative changes.
            var mergedAlt = alts.First(); // Use the first alternative as template

            // Prevent zone removal shrink (if there was original specification of needing to shrink zone)
            if (alts.Any(p => p.Line.Top != top || p.Line.Bottom != bottom)) mergedAlt.ForcePreventZoneRemovalShrink = true;

            // Prepare ocr word list
            var ocrWords = new List<OcrWord>();
            foreach (var s in alts)
            {
                foreach (var w in s.Line.Words)
                {
                    // Skip over words that are present multiple times (overlaps)
                    if (ocrWords.Contains(w)) continue;
                    // Words count as duplicates when they share Left, Right and Top; Bottom is not
                    // compared.
                    if (ocrWords.Any(p => p.Left == w.Left && p.Right == w.Right && p.Top == w.Top)) continue;

                    ocrWords.Add(w);
                }
            }

            // Sort by line order and merge into a single string
            ocrWords = ocrWords.OrderBy(p => p.Top).ThenBy(p => p.Left).ToList();
            // Ordering is by Top first, so a word sitting even slightly higher comes earlier, even
            // if it is further right.
            var mergedString = string.Join(" ", ocrWords.Select(p => p.Text));

            // Add to first alternative
            var mergedWord = new OcrWord { Top = top, Left = left, Width = right - left, Height = bottom - top, Confidence = 100D, PageIndex = mergedAlt.PageIndex, Text = mergedString };
            mergedAlt.Line.Words.Clear();
            mergedAlt.Line.Words.Add(mergedWord);
            // The merged text replaces all previous words with one word spanning the box at full
            // confidence, and it also becomes the alternative's value.
            mergedAlt.Value = mergedString;

            // Retrieve corresponding alternative instance
            return alternatives.First(p => p.Alternative == mergedAlt);
        }

        public void UpdateExtInfoDb(List<string> typesToIgnore)
        {
            // Passes null and -1 for the two extra process parameters.
            DocProcess.UpdateExtInfoDb(typesToIgnore, null, -1);
        }

        public void UpdateExtInfoDbPageCountInit()
        {
            DocProcess.UpdateExtInfoDbPageCountInit();
        }

        public List<SCExtInfo> GetExtInfoList(bool orderByDateReceived)
        {
            // Each entry is wrapped in a new SCExtInfo; the ordering flag is passed to the process
            // unchanged.
            return DocProcess.GetExtInfoList(orderByDateReceived, null).Select(p => new SCExtInfo { Info = p }).ToList();
        }

        public SCPublicationSession OpenPublicationSession(int dossierId, int documentId)
        {
            // Both ids go to the process unchanged; the returned session is wrapped for script
            // use.
            return new SCPublicationSession(DocProcess.OpenPublicationSession(dossierId, documentId));
        }

        public SCExtractionPattern GenerateExtractionPattern()
        {
            return new SCExtractionPattern(DocProcess.GenerateExtractionPattern());
        }

        public string GetDocInheritedMessageId(SCDocument doc)
        {
            return DocProcess.GetDocInheritedMessageId(doc.Document);
        }

        public DateTime? GetDocInheritedMessageDateReceived(SCDocument doc)
        {
            return DocProcess.GetDocInheritedMessageDateReceived(doc.Document);
        }

        public string GetDocInheritedMessageSubject(SCDocument doc)
        {
            return DocProcess.GetDocInheritedMessageSubject(doc.Document);
        }

        public SCMailAddress GetDocInheritedMessageFrom(SCDocument doc)
        {
            // Returns null when the process finds no sender, rather than an empty address.
            var docInheritedMessage = DocProcess.GetDocInheritedMessageFrom(doc.Document);
            if (docInheritedMessage == null) return null;
            return new SCMailAddress(docInheritedMessage);
        }

        public List<SCMailAddress> GetDocInheritedMessageTo(SCDocument doc)
        {
            // A null recipient list from the process stays null instead of becoming an empty list.
            var docInheritedMessage = DocProcess.GetDocInheritedMessageTo(doc.Document);
            if (docInheritedMessage == null) return null;
            return docInheritedMessage.Select(p => new SCMailAddress(p)).ToList();
        }

        public List<SCMailAddress> GetDocInheritedMessageCC(SCDocument doc)
        {
            // Same null handling as GetDocInheritedMessageTo, applied to CC recipients.
            var docInheritedMessage = DocProcess.GetDocInheritedMessageCC(doc.Document);
            if (docInheritedMessage == null) return null;
            return docInheritedMessage.Select(p => new SCMailAddress(p)).ToList();
        }

        public string GetDocInheritedMessageInReplyTo(SCDocument doc)
        {
            return DocProcess.GetDocInheritedMessageInReplyTo(doc.Document);
        }
    }
}
