/*
 * Serializable node of a workflow document tree: each WorkflowDocument holds its media (files
 * carrying OCR results and validation pages), extraction results whose alternatives point at a
 * page by MediaIndex and PageIndex, and child documents that link back through Parent.
 * GenerateChildren splits the document by page ranges from SeparationData, either into child
 * documents or into several media of this same document. SeparateMedia makes one child per medium,
 * and MergeAlternatives turns per-medium page positions back into one running page index.
 * ClearPage and UpdateDeletedPages keep alternatives, OCR pages and validation pages in step when
 * pages go away. Level, AllDocuments, ExportDocuments and GetDocByFileName walk the tree through
 * Parent or Children.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using System.ComponentModel;
using System.IO;

namespace Brateria.Enterprise.Common.Structures
{
    [Serializable]
    public class WorkflowDocument : IImportInfo
    {
        /// <summary>
        /// Backing field of UserFileName; while it is null or whitespace, the getter falls back to
        /// the original file name without its extension.
        /// </summary>
        private string _userFileName;
        /// <summary>
        /// Created on first read of ArchivedMedia; ClearArchivedMedia sets it back to null, so the
        /// next read yields a fresh empty list.
        /// </summary>
        private ICollection<ArchivedDocStruct> _archivedMedia;

        /// <summary>
        /// Identifies the document across copies of the batch (the attachments and the children of
        /// the import info are matched by it).
        /// </summary>
        public Guid InternalId { get; set; } = Guid.NewGuid();

        public List<string> InventoryOrfMediaSources { get; set; } = new List<string>();
        public DocumentState DocumentState { get; set; } = new DocumentState();
        public List<string> DocumentTags { get; set; } = new List<string>();
        public bool CanExecuteDocument { get; set; } = true;

        /// <summary>
        /// DefaultValueAttribute does not assign anything; the initializer sets true, and the
        /// attribute only tells serializers and designers which value counts as the default.
        /// </summary>
        [DefaultValue(true)]
        public bool IsDocReviewValid { get; set; } = true;

        [DefaultValue(100)]
        public int ClassificationConf { get; set; } = 100;

        /// <summary>
        /// Sets only the four lists and objects below; Media, Children, DocumentTypes,
        /// ExtractionResults and ExecutedLocators stay null here, so members that read them
        /// (StoredFullName, Level-free tree walks such as AllDocuments or ExportDocuments) need
        /// them assigned first.
        /// </summary>
        public WorkflowDocument()
        {
            DynamicFields = new List<KeyValuePair<string, string>>();
            AnnotationOutputData = new AnnotationOutputData();
            ImportFields = new List<ImportField>();
            DocumentReviewTypeSelections = new List<DocumentReviewTypeSelection>();
        }

        /// <summary>
        /// Wraps the stored file path in a new Medium and uses the constructor below.
        /// </summary>
        public WorkflowDocument(string orgName, string storedFullName) : this(orgName, new Medium(storedFullName))
        {
        }

        ///<summary>Create a WorkflowDocument where orgName is the original client file name.</summary>
        public WorkflowDocument(string orgName, Medium medium) : this()
        {
            // Runs after the parameterless constructor; DocumentId is a second fresh Guid,
            // separate from InternalId, and the document starts with exactly one medium, no
            // children and the single type "Unclassified".
            DocumentId = Guid.NewGuid();
            OriginalFileName = orgName;
            Media = new[] { medium }.ToList();
            Children = new List<WorkflowDocument>();
            DocumentTypes = new[] { new DocumentType("Unclassified") }.ToList();
            ExtractionResults = new ExtractionResults();
            ExecutedLocators = new List<ILocator>();
        }

        /// <summary>Create a WorkflowDocument from mail attachment</summary>
        public WorkflowDocument(string sName, string sAttName, MailAttachmentTypes inline) : this(sName, new Medium(sAttName))
        {
            // Same as the two-argument form, plus the kind of mail attachment.
            MailAttachmentType = inline;
        }

        private string RemoveInvalidPathChars(string s)
        {
            if (s == null)
            {
                return null;
            }
            string sb = "";
            char[] invalidChars = Path.GetInvalidFileNameChars();
            foreach (char c in s)
            {
                if (!invalidChars.Contains(c))
                {
                    sb += c;
                }
            }
            return sb;
        }

        #region ########## Package Properties ##########
        public Guid DocumentId { get; set; }
        public string InventoryOrfFileName { get; set; }
        public Guid? DocumentIdExternal { get; set; }
        public DateTime? DossierWhiteListAllLastUpdate { get; set; }
        public DateTime? DossierBlackListAllLastUpdate { get; set; }
        public DateTime? DossierWhiteListInvalidLastUpdate { get; set; }
        public DateTime? DossierBlackListInvalidLastUpdate { get; set; }
        public DateTime? DossierWhiteListGlobalLastUpdate { get; set; }
        public DateTime? DossierBlackListGlobalLastUpdate { get; set; }
        public long? DocumentIdExternalInt { get; set; }
        public List<ImportField> ImportFields { get; set; }
        public List<DocumentType> DocumentTypes { get; set; }
        public List<DocumentReviewTypeSelection> DocumentReviewTypeSelections { get; set; }
        public List<ILocator> ExecutedLocators { get; set; }
        public string UniqueId => null;
        public string Note { get; set; }
        public DateTime? DocumentTagConfirmed { get; set; }
        public Guid? ParentDocumentId { get; set; }
        public Guid? DossierDocumentParentId { get; set; }
        public bool DossierDocumentIsExcluded { get; set; }
        public bool DossierDocumentIsParent { get; set; }
        public bool DossierDocumentDetachChildrenOnRemove { get; set; }
        public string DossierDocumentCommentFromRemoving { get; set; }
        public string DossierDocumentRefusalGroundsFromRemoving { get; set; }

        /// <summary>
        /// Order matters: an alternative's MediaIndex is a position in this list, and Media[0]
        /// supplies StoredFullName and the OCR and validation data that
        /// CopyMediaPropertiesFromParent hands to split parts.
        /// </summary>
        public List<Medium> Media { get; set; }
        public List<OcrLine> RemovedZones { get; set; }

        /// <summary>
        /// May be null; the page methods below check for null before touching Results.
        /// </summary>
        public IExtractionResults ExtractionResults { get; set; }

        public List<KeyValuePair<string, string>> DynamicFields { get; set; }

        public OriginTypes OriginType { get; set; }
        #endregion

        /// <summary>
        /// File name part of StoredFullName, or "" when there is no first medium or its name is
        /// empty.
        /// </summary>
        public string StoredName
        {
            get
            {
                if (string.IsNullOrEmpty(StoredFullName))
                {
                    return "";
                }
                return Path.GetFileName(StoredFullName);
            }
        }

        /// <summary>
        /// File name of the first medium; null when Media is empty.
        /// </summary>
        public string StoredFullName
        {
            get
            {
                if (Media.Count > 0)
                {
                    return Media[0].FileName;
                }
                return null;
            }
        }

        /// <summary>
        /// Example: with no explicit value and OriginalFileName "scan.pdf", this returns "scan".
        /// </summary>
        public string UserFileName
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_userFileName))
                {
                    return Path.GetFileNameWithoutExtension(OriginalFileName);
                }

                return _userFileName;
            }
            set { _userFileName = value; }
        }
        public string OriginalObjectFileName { get; set; }


        public string OriginalFileName { get; set; }
        public string OriginalRelativePath { get; set; }

        /// <summary>
        /// Builds a path next to the stored file from the stored base name cut at its first
        /// underscore plus the original extension; e.g. stored "C:\s\abc_2.tif" and original
        /// "in.pdf" give "C:\s\abc.pdf".
        /// </summary>
        public string OriginalStoredFileName
        {
            get
            {
                try
                {
                    var fileName = Path.GetFileNameWithoutExtension(StoredFullName);
                    // Only an underscore after the first character cuts the name; a name starting
                    // with "_" is kept whole.
                    var endIndex = fileName.IndexOf("_");
                    var result = "";
                    if (endIndex > 0)
                        result = fileName.Substring(0, endIndex);
                    else result = fileName;
                    result += Path.GetExtension(OriginalFileName);
                    result = Path.Combine(Path.GetDirectoryName(StoredFullName), result);
                    // In the service process the path is returned only if that file exists;
                    // elsewhere it is returned unchecked.
                    if (Global.ExecutingAssembly == ExecutingAssembly.Service)
                    {
                        return File.Exists(result) ? result : null;
                    }
                    else
                    {
                        return result;
                    }
                }
                catch (Exception)
                {
                }


                // Reached when any step throws, e.g. a null StoredFullName makes fileName null and
                // IndexOf fails.
                return null;
            }
        }

        public AnnotationOutputData AnnotationOutputData { get; set; }

        public List<WorkflowDocument> Children { get; set; }

        /// <summary>
        /// Set by GenerateChildren and SeparateMedia on the children they create; Level climbs it.
        /// </summary>
        public WorkflowDocument Parent { get; set; }
        public DateTime? PropDateLastSaved { get; set; }
        public string PropLastSavedBy { get; set; }
        public DateTime? PropDateCreated { get; set; }
        public string PropAuthor { get; set; }
        public string PropTitle { get; set; }
        public string PropLanguage { get; set; }
        public string PropTags { get; set; }

        public SeparationData SeparationData { get; set; }
        public bool? IsPartialValidationValid { get; set; }
        public bool IsProcessCompleted { get; set; }
        public bool ExecuteSeparateChildren { get; set; }

        /// <summary>
        /// Returns false if review is invalid, review was explicitly rejected, or any extraction
        /// result is unconfirmed, modified or invalid without being marked always valid or forced;
        /// otherwise it depends on all media having zone selection pages confirmed.
        /// </summary>
        public bool IsExternalProcessValid
        {
            get
            {
                if (!IsDocReviewValid)
                    return false;
                // The is-false pattern matches only false, so a review that is not yet decided
                // (null) does not block.
                if (IsDocReviewConfirmed is false)
                    return false;
                if (ExtractionResults != null)
                    if (ExtractionResults.Results.Any(p => (!p.IsValidationConfirmed || p.IsValidationModified || !p.IsValidationValid) &&
                                                           !p.IsValidationAlwaysValid && !p.IsValidationForced))
                    {
                        return false;
                    }

                return IsZoneSelectionPagesConfirmed;
            }
        }

        /// <summary>
        /// Counts this node plus every ancestor: a root is 1, its child 2, a grandchild 3.
        /// </summary>
        public int Level
        {
            get
            {
                var i = 1;
                var parent = Parent;
                while (parent != null)
                {
                    i += 1;
                    parent = parent.Parent;
                }

                return i;
            }
        }


        public DateTime ExtInfoDateReceived { get; set; }

        /// <summary>
        /// Collects the leaves of the tree in order; e.g. children A (no children) and B (children
        /// B1, B2) give [A, B1, B2].
        /// </summary>
        public List<WorkflowDocument> ExportDocuments
        {
            get
            {
                var result = new List<WorkflowDocument>();
                foreach (var child in Children)
                {
                    if (child.Children.Any())
                    {
                        result.AddRange(child.ExportDocuments);
                    }
                    else
                    {
                        result.Add(child);
                    }
                }

                // A document with no children is its own only leaf, so it returns itself.
                if (Children.Any())
                {
                    return result;
                }

                result.Add(this);
                return result;
            }
        }


        /// <summary>
        /// Compares upper-cased strings, so the match is a case-insensitive substring of any
        /// medium's file name; own media are checked first, then children depth first, and the
        /// first hit is returned.
        /// </summary>
        public WorkflowDocument GetDocByFileName(string filename)
        {
            if (Media.Any(p => p.FileName.ToUpper().Contains(filename.ToUpper())))
            {
                return this;
            }

            foreach (var child in Children)
            {
                if (child.GetDocByFileName(filename) != null)
                {
                    return child.GetDocByFileName(filename);
                }
            }

            return null;
        }

        /// <summary>
        /// Pre-order list: this document, then each child's whole subtree in turn.
        /// </summary>
        public List<WorkflowDocument> AllDocuments
        {
            get
            {
                var list = new List<WorkflowDocument> { this };
                Children.ForEach(p => list.AddRange(p.AllDocuments));
                return list;
            }
        }

        /// <summary>
        /// True as soon as one of this document's types reports a match; false for an empty type
        /// list.
        /// </summary>
        public bool HasDocumentType(Guid id, List<DocumentType> docTypes)
        {
            foreach (var dt in DocumentTypes)
            {
                if (dt.HasDocumentType(id, docTypes))
                {
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// mediaIndex is -1 when the medium is not in Media; then only alternatives that carry
        /// MediaIndex -1 would match.
        /// </summary>
        public void ClearPage(Medium medium, int iPageIndex)
        {
            var mediaIndex = Media.IndexOf(medium);
            if (ExtractionResults != null)
            {
                foreach (var result in ExtractionResults.Results)
                {
                    // Runs backwards so RemoveAt does not shift an unvisited alternative into the
                    // slot just checked.
                    for (var i = result.Alternatives.Count - 1; i >= 0; i--)
                    {
                        if (result.Alternatives[i].Line != null &&
                            result.Alternatives[i].PageIndex == iPageIndex &&
                            result.Alternatives[i].MediaIndex == mediaIndex)
                        {
                            result.Alternatives.RemoveAt(i);
                        }
                    }
                    // Alternatives on that page without a located line stay, but lose their
                    // modified flag.
                    foreach (var alternative in result.Alternatives.Where(p => p.Line == null &&
                            p.PageIndex == iPageIndex &&
                            p.MediaIndex == mediaIndex))
                    {
                        alternative.IsValidationModified = false;
                    }
                }
            }

            // OCR data of the page is cleared even when there are no extraction results.
            foreach (OcrResult ocrResult in medium.OcrResults)
            {
                ocrResult.ClearPage(iPageIndex);
            }
        }

        public void UpdateDeletedPages(Medium medium, List<int> iRemovedPages)
        {
            var mediaIndex = Media.IndexOf(medium);
            // Highest page first, so shifting indexes for one removed page never moves another
            // removed page's index; e.g. removed [1,3] and an alternative on page 5: 5>3 gives 4,
            // then 4>1 gives 3.
            var revPages = iRemovedPages.OrderByDescending(p => p).ToList();
            if (ExtractionResults != null)
            {
                foreach (var result in ExtractionResults.Results)
                {
                    // Only alternatives of this medium that still carry a located line are moved;
                    // one on a removed page loses its line and goes to page 0, which later
                    // comparisons never shift.
                    foreach (var alternative in result.Alternatives.Where(p => p.MediaIndex == mediaIndex && p.Line != null))
                    {
                        foreach (int iRemovedPage in revPages)
                        {
                            if (alternative.PageIndex == iRemovedPage)
                            {
                                alternative.Line = null;
                                alternative.PageIndex = 0;
                            }

                            if (alternative.PageIndex > iRemovedPage)
                            {
                                alternative.PageIndex = alternative.PageIndex - 1;
                            }

                        }
                    }
                }
            }

            foreach (OcrResult ocrResult in medium.OcrResults)
            {
                // OCR pages are deleted highest first, whatever the order of iRemovedPages.
                foreach (int iRemovedPage in revPages)
                {
                    ocrResult.DeletePage(iRemovedPage);
                }
            }

            // Page count follows the first OCR result's remaining pages; with no OCR results the
            // old count is kept.
            medium.PageCount = medium.OcrResults.FirstOrDefault()?.Pages.Count ?? medium.PageCount;
            // Same descending pass for validation pages: e.g. indexes 0..4 with page 1 removed
            // leave 0, 1, 2, 3 (old 2, 3, 4 each drop by one).
            if (medium.ValidationPages.Any())
            {
                foreach (int iRemovedPage in revPages)
                {
                    medium.ValidationPages.RemoveAll(p => p.Index == iRemovedPage);
                    foreach (var validationPage in medium.ValidationPages)
                    {
                        if (validationPage.Index > iRemovedPage)
                        {
                            validationPage.Index--;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing for an empty list. With isSplitMediaOnly false each SeparationData becomes
        /// a child document; with true each becomes a medium of this document in order.
        /// </summary>
        public void GenerateChildren(List<SeparationData> childFiles, bool isSplitMediaOnly)
        {
            if (!childFiles.Any())
            {
                return;
            }

            // Must run before Media.Clear below, because it reads Media[0] and all current media
            // to fill each part's medium.
            for (int i = 0; i < childFiles.Count; i++)
            {
                CopyMediaPropertiesFromParent(childFiles[i]);
            }

            if (isSplitMediaOnly)
            {
                Media.Clear();
            }
            else
            {
                Children.Clear();
            }

            // Used only by the gap test in SeparateAlternatives when media are split: if the first
            // part starts after page 0, -1 makes pages before its start count as a gap and lose
            // their alternatives; if it starts at 0, 9999 makes the test match nothing.
            int iLastSepEnd = (childFiles[0].Start > 0) ? -1 : 9999;
            for (int i = 0; i < childFiles.Count; i++)
            {
                if (!isSplitMediaOnly)
                {
                    // The child gets a new DocumentId, the parent's OriginalFileName and the
                    // part's medium as its only medium.
                    var child = new WorkflowDocument(OriginalFileName, childFiles[i].Medium)
                    {
                        Parent = this, 
                        OriginType = OriginType,
                        SeparationData = childFiles[i]
                    };

                    Children.Add(child);
                    // Each child gets its own result of ObjectCopier.Clone of the parent's data,
                    // and SeparateAlternatives then rewrites the child's alternatives to its page
                    // range.
                    child.ExtractionResults = ObjectCopier.Clone(ExtractionResults as ExtractionResults);
                    child.DynamicFields = ObjectCopier.Clone(DynamicFields);
                    child.ImportFields = ObjectCopier.Clone(ImportFields);
                    child.DocumentTypes = ObjectCopier.Clone(DocumentTypes);
                    child.DocumentReviewTypeSelections = ObjectCopier.Clone(DocumentReviewTypeSelections);
                    // The first page counts as a separator to drop only when FirstPageRemoved is
                    // set and DocNoSeparator is not.
                    SeparateAlternatives(childFiles[i], child, childFiles[i].FirstPageRemoved && !childFiles[i].DocNoSeparator, 0, true, i == childFiles.Count - 1, iLastSepEnd);

                    // child.Media.Single() is childFiles[i].Medium, whose OCR and validation data
                    // came from Media[0] in CopyMediaPropertiesFromParent.
                    SeparateOcrResults(childFiles[i], child, childFiles[i].FirstPageRemoved && !childFiles[i].DocNoSeparator, child.Media.Single());
                    SeparateValidationImages(childFiles[i], child, childFiles[i].FirstPageRemoved && !childFiles[i].DocNoSeparator, child.Media.Single());
                }
                else
                {
                    Media.Add(childFiles[i].Medium);
                    // Media was cleared and is refilled in order, so i is this medium's position
                    // and becomes the MediaIndex of alternatives on its pages.
                    SeparateAlternatives(childFiles[i], this, childFiles[i].FirstPageRemoved && !childFiles[i].DocNoSeparator, i, false, i == childFiles.Count - 1, iLastSepEnd);
                    SeparateOcrResults(childFiles[i], this, childFiles[i].FirstPageRemoved && !childFiles[i].DocNoSeparator, childFiles[i].Medium);
                    SeparateValidationImages(childFiles[i], this, childFiles[i].FirstPageRemoved && !childFiles[i].DocNoSeparator, childFiles[i].Medium);
                }
                // Remembered so the next part can treat pages between this end and its start as a
                // gap.
                iLastSepEnd = childFiles[i].End;
            }
        }

        /// <summary>
        /// Makes one child per medium, passing the same Medium object; in each child, alternatives
        /// from other media lose their line and every MediaIndex becomes 0 because the child has a
        /// single medium.
        /// </summary>
        public void SeparateMedia()
        {
            Children.Clear();
            for (var i = 0; i < Media.Count; i++)
            {
                var child = new WorkflowDocument(OriginalFileName, Media[i])
                {
                    Parent = this,
                    OriginType = OriginType
                };
                Children.Add(child);
                child.ExtractionResults = ObjectCopier.Clone(ExtractionResults as ExtractionResults);
                child.DynamicFields = ObjectCopier.Clone(DynamicFields);
                child.ImportFields = ObjectCopier.Clone(ImportFields);
                child.DocumentTypes = ObjectCopier.Clone(DocumentTypes);
                child.DocumentReviewTypeSelections = ObjectCopier.Clone(DocumentReviewTypeSelections);
                foreach (var extractionResult in child.ExtractionResults.Results)
                {
                    foreach (var alternative in extractionResult.Alternatives)
                    {
                        if (alternative.MediaIndex != i)
                        {
                            alternative.Line = null;
                        }

                        alternative.MediaIndex = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Turns per-medium positions into one running page index by adding the page counts of all
        /// earlier media; e.g. page counts [3, 4] and MediaIndex 1, PageIndex 2 give PageIndex 5,
        /// MediaIndex 0.
        /// </summary>
        public void MergeAlternatives()
        {
            if (ExtractionResults != null)
            {
                foreach (var result in ExtractionResults.Results)
                {
                    foreach (var alternative in result.Alternatives)
                    {
                        int iPageAdding = 0;
                        for (int i = 0; i < alternative.MediaIndex; i++)
                        {
                            iPageAdding += Media[i].PageCount;
                        }

                        alternative.PageIndex += iPageAdding;
                        alternative.MediaIndex = 0;
                    }
                }
            }
        }

        /// <summary>
        /// ValidationPages and OcrResults are assigned from Media[0] as they are, so the later
        /// Separate calls read the parent's full page set and pick out the part's pages.
        /// </summary>
        private void CopyMediaPropertiesFromParent(SeparationData child)
        {
            var media = child.Medium;
            media.ValidationPages = Media[0].ValidationPages;
            media.OcrResults = Media[0].OcrResults;
            media.RemovedPages.Clear();
            // Example: Start 2, End 5 with a dropped separator page gives 5 - 2 + 1 - 1 = 3 pages.
            media.PageCount = child.End - child.Start + 1 - (child.FirstPageRemoved && !child.DocNoSeparator ? 1 : 0);
            // Each of these flags is true only when every parent medium has it set.
            media.IsForceHighQualityValidationImages = Media.All(p => p.IsForceHighQualityValidationImages);
            media.IsGenerated = Media.All(p => p.IsGenerated);
            media.IsOriginalPdfTagged = Media.All(p => p.IsOriginalPdfTagged);
            media.IsPdfRegenerated = Media.All(p => p.IsPdfRegenerated);
            media.IsPreventPdfGeneration = Media.All(p => p.IsPreventPdfGeneration);
            media.RecognitionExportType = Media[0].RecognitionExportType;
            media.IsZonesUpdated = Media.All(p => p.IsZonesUpdated);
            // Nullable setting: all true gives true, all false gives false, and any null or mix
            // leaves the part's own value unchanged.
            if (Media.All(p => p.IsForceStandardTextExtraction ?? false))
            {
                media.IsForceStandardTextExtraction = true;
            }

            if (Media.All(p => p.IsForceStandardTextExtraction == false))
            {
                media.IsForceStandardTextExtraction = false;
            }
        }

        /// <summary>
        /// For each OCR result builds a new one with the same profile and type, holding the page
        /// objects whose PageIndex lies in the part's range, and replaces the medium's OCR list
        /// with these.
        /// </summary>
        private void SeparateOcrResults(SeparationData sepData, WorkflowDocument doc, bool firstPageRemoved, Medium medium)
        {
            var ocrResults = new List<OcrResult>();
            foreach (OcrResult ocrResult in medium.OcrResults)
            {
                var newOcrResults = new OcrResult()
                {
                    ProfileId = ocrResult.ProfileId,
                    ResultType = ocrResult.ResultType
                };
                // Starts one page later when the separator page is dropped, so it is left out of
                // the part.
                int init = sepData.Start + (firstPageRemoved ? 1 : 0);
                for (int i = init; i <= sepData.End; i++)
                {
                    var ocrPage = ocrResult.Pages.FirstOrDefault(p => p.PageIndex == i);
                    if (ocrPage != null)
                    {
                        ocrPage.ResetIndex(init);
                        newOcrResults.Pages.Add(ocrPage);
                    }
                }

                ocrResults.Add(newOcrResults);
            }

            medium.OcrResults = ocrResults;
        }

        /// <summary>
        /// Takes validation pages by list position from the part's start to its End and lowers each
        /// Index by the start; e.g. Start 2, End 4 with the first page dropped keeps positions 3
        /// and 4 as indexes 0 and 1. End must be below the list's Count.
        /// </summary>
        private void SeparateValidationImages(SeparationData sepData, WorkflowDocument doc, bool firstPageRemoved, Medium medium)
        {
            var newList = new List<ValidationPage>();
            if (medium.ValidationPages.Any())
            {
                int init = sepData.Start + (firstPageRemoved ? 1 : 0);
                for (int i = init; i <= sepData.End; i++)
                {
                    newList.Add(medium.ValidationPages[i]);
                    medium.ValidationPages[i].Index = medium.ValidationPages[i].Index - init;
                }
            }
            medium.ValidationPages = newList;
        }

        /// <summary>
        /// Maps each alternative of doc onto the part's pages or clears it (no line, page and
        /// medium 0); alternatives inside the part keep their line and get page positions counted
        /// from the part's first kept page.
        /// </summary>
        private void SeparateAlternatives(SeparationData sepData, WorkflowDocument doc, bool firstPageRemoved, int mediaIndex, bool createSubDoc, bool isLastChild, int lastSepEnd)
        {
            if (doc.ExtractionResults != null)
            {
                foreach (var result in doc.ExtractionResults.Results)
                {
                    foreach (var alternative in result.Alternatives)
                    {
                        var isFound = false;
                        var start = sepData.Start + (firstPageRemoved ? 1 : 0);
                        if (createSubDoc)
                        {
                            // A child document keeps only alternatives inside its own range.
                            if (alternative.PageIndex < start || alternative.PageIndex > sepData.End)
                            {
                                alternative.Line = null;
                                alternative.MediaIndex = 0;
                                alternative.PageIndex = 0;
                                continue;
                            }
                        }

                        // An alternative on a dropped separator page loses its line even when
                        // media are only split.
                        if (firstPageRemoved && alternative.PageIndex == sepData.Start)
                        {
                            alternative.Line = null;
                            alternative.MediaIndex = 0;
                            alternative.PageIndex = 0;
                        }

                        // Example: start 3, End 5 and PageIndex 4 give PageIndex 1 with this
                        // part's mediaIndex.
                        for (int pageIndex = start; pageIndex <= sepData.End; pageIndex++)
                        {
                            if (alternative.PageIndex == pageIndex)
                            {
                                alternative.PageIndex = pageIndex - start;
                                alternative.MediaIndex = mediaIndex;
                                isFound = true;
                            }
                        }

                        // Alternatives beyond the last part's end belong to no part.
                        if (!isFound && isLastChild &&
                            alternative.PageIndex > sepData.End)
                        {
                            alternative.PageIndex = 0;
                            alternative.MediaIndex = 0;
                            alternative.Line = null;
                        }

                        // When media are split, alternatives between the previous part's end and
                        // this part's start are cleared.
                        if (!isFound && !createSubDoc && alternative.PageIndex > lastSepEnd && alternative.PageIndex < start)
                        {
                            alternative.PageIndex = 0;
                            alternative.MediaIndex = 0;
                            alternative.Line = null;
                        }
                    }
                }
            }
        }

        public string ArchivedOrgPage { get; set; }

        /// <summary>
        /// Never returns null: a missing collection is replaced by a new empty list on read.
        /// </summary>
        public ICollection<ArchivedDocStruct> ArchivedMedia
        {
            get => _archivedMedia ?? (_archivedMedia = new List<ArchivedDocStruct>());
            set => _archivedMedia = value;
        }

        /// <summary>
        /// Resets the archive list of this document and of every descendant.
        /// </summary>
        public void ClearArchivedMedia()
        {
            _archivedMedia = null;
            foreach (var documents in Children)
            {
                documents.ClearArchivedMedia();
            }
        }
        public string Subject { get; set; }
        public string Body => null;
        public string BodyHtml => null;
        public string MessageID { get; set; }
        public string MessageInReplyTo { get; set; }
        public string MessageThreadIndex { get; set; }
        public MailAddress MessageFrom { get; set; }
        public List<MailAddress> MessageTo { get; set; }
        public List<MailAddress> MessageCC { get; set; }
        public DateTime? MessageDateReceived { get; set; }
        public MailAttachmentTypes MailAttachmentType { get; set; }


        public SettingsProfile ExternalActivitySettings { get; set; }

        /// <summary>
        /// The module the last activity sent this document to (validation, zone selection, document
        /// review); the workflow suspends the batch for it. None until an activity sets it.
        /// </summary>
        public ActiveProfileType ActiveProfileType { get; set; }

        /// <summary>
        /// How the document came into its dossier (a batch file, structured or not).
        /// </summary>
        public DossierOrigins DossierOrigin { get; set; }

        /// <summary>
        /// Clears what the previous activity decided for this document, before the next activity runs.
        /// </summary>
        public void ResetResults()
        {
            // Only the target module is reset; the document's other results remain.
            ActiveProfileType = ActiveProfileType.None;
        }
        /// <summary>
        /// True for a document with no media, since All over an empty list is true.
        /// </summary>
        public bool IsZoneSelectionPagesConfirmed => Media.All(p => p.IsZoneSelectionPagesConfirmed);
        public bool IsSelectedForBulkOperation { get; set; }
        public ErrorNotification DocReviewErrDesc { get; set; }
        public bool? IsDocReviewConfirmed { get; set; }
        public ClassificationFeedbackSource ClassificationFeedbackSource { get; set; }
        public bool IsIndependentClassificationReview { get; set; }
        public bool IsClassificationAuditSelected { get; set; }
        public string ClassificationAuditPolicyVersion { get; set; }
    }
}
