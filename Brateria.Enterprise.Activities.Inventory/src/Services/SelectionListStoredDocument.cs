/*
 * Converts a live WorkflowDocument graph into a tree of plain property-bag classes that hold only
 * data, and converts that tree back again. Each Stored type has a static Capture that reads one
 * live object and an instance Restore that builds a new live object from the stored values.
 * SelectionListStoredDocument is the root. It calls down into StoredMedium, StoredDocumentType,
 * StoredExtractionResult and StoredExtractionField, and those in turn call StoredLocator and
 * StoredAlternative. Null source collections become empty lists during Capture, so Restore can
 * convert every stored list without null checks.
 */
using System;
using System.Collections.Generic;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Activities.Inventory.Services;

/// <summary>
/// Snapshot of one WorkflowDocument, built by Capture and turned back into a document by Restore.
/// Most properties mirror the document one to one. Media, document types, extraction results,
/// executed locators and dynamic fields are held as Stored types instead of live objects.
/// </summary>
public sealed class SelectionListStoredDocument
{
    /// <summary>
    /// Capture never assigns this, so every snapshot carries this initializer value unless
    /// something else overwrites it.
    /// </summary>
    public string Format { get; set; } = "selection-list-document-v1";

    public Guid DocumentId { get; set; }
    public Guid? DocumentIdExternal { get; set; }
    public long? DocumentIdExternalInt { get; set; }
    public Guid? ParentDocumentId { get; set; }
    public Guid? DossierDocumentParentId { get; set; }
    public string OriginalFileName { get; set; }
    public string OriginalObjectFileName { get; set; }
    public string OriginalRelativePath { get; set; }
    public string UserFileName { get; set; }
    public OriginTypes OriginType { get; set; }
    public string Note { get; set; }
    /// <summary>
    /// Capture and Restore assign this list by reference, so the snapshot, the source document and
    /// the restored document all share one List instance.
    /// </summary>
    public List<string> DocumentTags { get; set; }
    public DateTime? DocumentTagConfirmed { get; set; }
    public DateTime? PropDateLastSaved { get; set; }
    public string PropLastSavedBy { get; set; }
    public DateTime? PropDateCreated { get; set; }
    public string PropAuthor { get; set; }
    public string PropTitle { get; set; }
    public string PropLanguage { get; set; }
    public string PropTags { get; set; }
    public DateTime ExtInfoDateReceived { get; set; }
    public string Subject { get; set; }
    public string MessageID { get; set; }
    public string MessageInReplyTo { get; set; }
    public string MessageThreadIndex { get; set; }
    public MailAddress MessageFrom { get; set; }
    /// <summary>
    /// Like MessageCC, ImportFields and DocumentReviewTypeSelections, this list is passed through
    /// by reference rather than rebuilt.
    /// </summary>
    public List<MailAddress> MessageTo { get; set; }
    public List<MailAddress> MessageCC { get; set; }
    public DateTime? MessageDateReceived { get; set; }
    public MailAttachmentTypes MailAttachmentType { get; set; }
    /// <summary>
    /// The empty-list initializers on this and the other converted collections mean a snapshot
    /// created with new has lists that Restore can call ConvertAll on straight away.
    /// </summary>
    public List<StoredMedium> Media { get; set; } = new List<StoredMedium>();
    public List<StoredDocumentType> DocumentTypes { get; set; } = new List<StoredDocumentType>();
    public List<ImportField> ImportFields { get; set; }
    /// <summary>
    /// Stored flat. On Restore it is wrapped in a new ExtractionResults container, because the live
    /// document holds its results one level deeper.
    /// </summary>
    public List<StoredExtractionResult> Results { get; set; } = new List<StoredExtractionResult>();
    /// <summary>
    /// Each entry comes from StoredLocator.Capture and goes back through StoredLocator.Restore.
    /// </summary>
    public List<StoredLocator> ExecutedLocators { get; set; } = new List<StoredLocator>();
    public List<DocumentReviewTypeSelection> DocumentReviewTypeSelections { get; set; }
    public int ClassificationConf { get; set; }
    public bool? IsDocReviewConfirmed { get; set; }
    public bool IsDocReviewValid { get; set; }
    public ClassificationFeedbackSource ClassificationFeedbackSource { get; set; }
    public bool IsIndependentClassificationReview { get; set; }
    public bool IsClassificationAuditSelected { get; set; }
    public string ClassificationAuditPolicyVersion { get; set; }
    public DocumentState DocumentState { get; set; }
    /// <summary>
    /// Holds the document's KeyValuePair dynamic fields as Key/Value objects, keeping their order
    /// one for one in both directions.
    /// </summary>
    public List<StoredDynamicField> DynamicFields { get; set; } = new List<StoredDynamicField>();
    public AnnotationOutputData AnnotationOutputData { get; set; }
    public bool? IsPartialValidationValid { get; set; }
    public bool DossierDocumentIsExcluded { get; set; }
    public bool DossierDocumentIsParent { get; set; }
    public bool DossierDocumentDetachChildrenOnRemove { get; set; }
    public string DossierDocumentCommentFromRemoving { get; set; }
    public string DossierDocumentRefusalGroundsFromRemoving { get; set; }

    /// <summary>
    /// Builds a snapshot from a live document. Scalars and most reference properties are copied as
    /// they are. The five converted collections are each first replaced by an empty list when null,
    /// then mapped element by element. For example, a source with Media = null and two document
    /// types yields Media = [] and two StoredDocumentType entries.
    /// </summary>
    public static SelectionListStoredDocument Capture(WorkflowDocument source)
    {
        // A null ExtractionResults or a null Results inside it both lead to an empty Results list,
        // because the ?. and ?? operators fall back to a new list in either case.
        return new SelectionListStoredDocument
        {
            DocumentId = source.DocumentId,
            DocumentIdExternal = source.DocumentIdExternal,
            DocumentIdExternalInt = source.DocumentIdExternalInt,
            ParentDocumentId = source.ParentDocumentId,
            DossierDocumentParentId = source.DossierDocumentParentId,
            OriginalFileName = source.OriginalFileName,
            OriginalObjectFileName = source.OriginalObjectFileName,
            OriginalRelativePath = source.OriginalRelativePath,
            UserFileName = source.UserFileName,
            OriginType = source.OriginType,
            Note = source.Note,
            DocumentTags = source.DocumentTags,
            DocumentTagConfirmed = source.DocumentTagConfirmed,
            PropDateLastSaved = source.PropDateLastSaved,
            PropLastSavedBy = source.PropLastSavedBy,
            PropDateCreated = source.PropDateCreated,
            PropAuthor = source.PropAuthor,
            PropTitle = source.PropTitle,
            PropLanguage = source.PropLanguage,
            PropTags = source.PropTags,
            ExtInfoDateReceived = source.ExtInfoDateReceived,
            Subject = source.Subject,
            MessageID = source.MessageID,
            MessageInReplyTo = source.MessageInReplyTo,
            MessageThreadIndex = source.MessageThreadIndex,
            MessageFrom = source.MessageFrom,
            MessageTo = source.MessageTo,
            MessageCC = source.MessageCC,
            MessageDateReceived = source.MessageDateReceived,
            MailAttachmentType = source.MailAttachmentType,
            Media = (source.Media ?? new List<Medium>()).ConvertAll(StoredMedium.Capture),
            DocumentTypes = (source.DocumentTypes ?? new List<DocumentType>()).ConvertAll(StoredDocumentType.Capture),
            ImportFields = source.ImportFields,
            Results = (source.ExtractionResults?.Results ?? new List<IExtractionResult>()).ConvertAll(StoredExtractionResult.Capture),
            ExecutedLocators = (source.ExecutedLocators ?? new List<ILocator>()).ConvertAll(StoredLocator.Capture),
            DocumentReviewTypeSelections = source.DocumentReviewTypeSelections,
            ClassificationConf = source.ClassificationConf,
            IsDocReviewConfirmed = source.IsDocReviewConfirmed,
            IsDocReviewValid = source.IsDocReviewValid,
            ClassificationFeedbackSource = source.ClassificationFeedbackSource,
            IsIndependentClassificationReview = source.IsIndependentClassificationReview,
            IsClassificationAuditSelected = source.IsClassificationAuditSelected,
            ClassificationAuditPolicyVersion = source.ClassificationAuditPolicyVersion,
            DocumentState = source.DocumentState,
            DynamicFields = (source.DynamicFields ?? new List<System.Collections.Generic.KeyValuePair<string, string>>()).ConvertAll(f => new StoredDynamicField { Key = f.Key, Value = f.Value }),
            AnnotationOutputData = source.AnnotationOutputData,
            IsPartialValidationValid = source.IsPartialValidationValid,
            DossierDocumentIsExcluded = source.DossierDocumentIsExcluded,
            DossierDocumentIsParent = source.DossierDocumentIsParent,
            DossierDocumentDetachChildrenOnRemove = source.DossierDocumentDetachChildrenOnRemove,
            DossierDocumentCommentFromRemoving = source.DossierDocumentCommentFromRemoving,
            DossierDocumentRefusalGroundsFromRemoving = source.DossierDocumentRefusalGroundsFromRemoving
        };
    }

    /// <summary>
    /// Builds a new WorkflowDocument from the snapshot. Every converted list is mapped back through
    /// its Stored type's Restore. Children is always a new empty list, so restoring a parent does
    /// not bring back its child documents. DossierDocumentParentId and ParentDocumentId are the
    /// only links back to a parent.
    /// </summary>
    public WorkflowDocument Restore()
    {
        // Media, DocumentTypes, Results, ExecutedLocators and DynamicFields are dereferenced
        // without a null check. This relies on them being non-null, which the initializers and
        // Capture both ensure.
        return new WorkflowDocument
        {
            DocumentId = DocumentId,
            DocumentIdExternal = DocumentIdExternal,
            DocumentIdExternalInt = DocumentIdExternalInt,
            ParentDocumentId = ParentDocumentId,
            DossierDocumentParentId = DossierDocumentParentId,
            OriginalFileName = OriginalFileName,
            OriginalObjectFileName = OriginalObjectFileName,
            OriginalRelativePath = OriginalRelativePath,
            UserFileName = UserFileName,
            OriginType = OriginType,
            Note = Note,
            DocumentTags = DocumentTags,
            DocumentTagConfirmed = DocumentTagConfirmed,
            PropDateLastSaved = PropDateLastSaved,
            PropLastSavedBy = PropLastSavedBy,
            PropDateCreated = PropDateCreated,
            PropAuthor = PropAuthor,
            PropTitle = PropTitle,
            PropLanguage = PropLanguage,
            PropTags = PropTags,
            ExtInfoDateReceived = ExtInfoDateReceived,
            Subject = Subject,
            MessageID = MessageID,
            MessageInReplyTo = MessageInReplyTo,
            MessageThreadIndex = MessageThreadIndex,
            MessageFrom = MessageFrom,
            MessageTo = MessageTo,
            MessageCC = MessageCC,
            MessageDateReceived = MessageDateReceived,
            MailAttachmentType = MailAttachmentType,
            Media = Media.ConvertAll(m => m.Restore()),
            DocumentTypes = DocumentTypes.ConvertAll(d => d.Restore()),
            ImportFields = ImportFields,
            ExtractionResults = new ExtractionResults { Results = Results.ConvertAll(r => r.Restore()) },
            ExecutedLocators = ExecutedLocators.ConvertAll<ILocator>(l => l.Restore()),
            DocumentReviewTypeSelections = DocumentReviewTypeSelections,
            ClassificationConf = ClassificationConf,
            IsDocReviewConfirmed = IsDocReviewConfirmed,
            IsDocReviewValid = IsDocReviewValid,
            ClassificationFeedbackSource = ClassificationFeedbackSource,
            IsIndependentClassificationReview = IsIndependentClassificationReview,
            IsClassificationAuditSelected = IsClassificationAuditSelected,
            ClassificationAuditPolicyVersion = ClassificationAuditPolicyVersion,
            DocumentState = DocumentState,
            DynamicFields = DynamicFields.ConvertAll(f => new System.Collections.Generic.KeyValuePair<string, string>(f.Key, f.Value)),
            AnnotationOutputData = AnnotationOutputData,
            IsPartialValidationValid = IsPartialValidationValid,
            Children = new List<WorkflowDocument>(),
            DossierDocumentIsExcluded = DossierDocumentIsExcluded,
            DossierDocumentIsParent = DossierDocumentIsParent,
            DossierDocumentDetachChildrenOnRemove = DossierDocumentDetachChildrenOnRemove,
            DossierDocumentCommentFromRemoving = DossierDocumentCommentFromRemoving,
            DossierDocumentRefusalGroundsFromRemoving = DossierDocumentRefusalGroundsFromRemoving
        };
    }
}

/// <summary>
/// Stored form of one Medium: its file name, page count, export settings and validation data,
/// without OCR results.
/// </summary>
public sealed class StoredMedium
{
    public string FileName { get; set; }
    /// <summary>
    /// Shared by reference with the source Medium and the restored one, not copied.
    /// </summary>
    public List<ValidationPage> ValidationPages { get; set; }
    public DocumentMetadata Metadata { get; set; }
    public int PageCount { get; set; }
    public string OcrResultsExportFile { get; set; }
    public bool IsSanitized { get; set; }
    public bool? IsForceStandardTextExtraction { get; set; }
    public RecognitionExportTypes RecognitionExportType { get; set; }

    /// <summary>
    /// Copies the eight stored properties straight from the Medium. Nothing is converted, so the
    /// Metadata and ValidationPages references carry over as they are.
    /// </summary>
    public static StoredMedium Capture(Medium source)
    {
        return new StoredMedium
        {
            FileName = source.FileName,
            PageCount = source.PageCount,
            OcrResultsExportFile = source.OcrResultsExportFile,
            Metadata = source.Metadata,
            ValidationPages = source.ValidationPages,
            IsSanitized = source.IsSanitized,
            IsForceStandardTextExtraction = source.IsForceStandardTextExtraction,
            RecognitionExportType = source.RecognitionExportType
        };
    }

    /// <summary>
    /// Builds the Medium through its FileName constructor, then sets FileName again in the
    /// initializer along with the other fields. OcrResults is not stored, so every restored Medium
    /// starts with an empty OCR result list.
    /// </summary>
    public Medium Restore()
    {
        return new Medium(FileName)
        {
            FileName = FileName,
            PageCount = PageCount,
            OcrResultsExportFile = OcrResultsExportFile,
            Metadata = Metadata,
            ValidationPages = ValidationPages,
            IsSanitized = IsSanitized,
            IsForceStandardTextExtraction = IsForceStandardTextExtraction,
            RecognitionExportType = RecognitionExportType,
            OcrResults = new List<OcrResult>()
        };
    }
}

/// <summary>
/// Stored node of a document-type tree. Children nests further StoredDocumentType instances, so the
/// whole hierarchy below a type is captured at once.
/// </summary>
public sealed class StoredDocumentType
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public string DisplayName { get; set; }
    public Guid ParentId { get; set; }
    public string ParentPath { get; set; }
    public string ParentPathDisplay { get; set; }
    /// <summary>
    /// Filled from the live type's DocumentTypes property and written back to it on Restore.
    /// </summary>
    public List<StoredDocumentType> Children { get; set; } = new List<StoredDocumentType>();
    /// <summary>
    /// Fields assigned to this type, each converted through StoredExtractionField, so field
    /// locators are captured with the type.
    /// </summary>
    public List<StoredExtractionField> AssignedFields { get; set; } = new List<StoredExtractionField>();

    /// <summary>
    /// Recursive. Capture passes itself to ConvertAll for the children, so a type with two subtypes
    /// that have no subtypes of their own yields a root with two Children, each with an empty
    /// Children list. A null child or field list becomes an empty list.
    /// </summary>
    public static StoredDocumentType Capture(DocumentType source)
    {
        return new StoredDocumentType
        {
            Id = source.Id,
            Name = source.Name,
            DisplayName = source.DisplayName,
            ParentId = source.ParentId,
            ParentPath = source.ParentPath,
            ParentPathDisplay = source.ParentPathDisplay,
            Children = (source.DocumentTypes ?? new List<DocumentType>()).ConvertAll(Capture),
            AssignedFields = (source.AssignedFields ?? new List<IExtractionField>()).ConvertAll(StoredExtractionField.Capture)
        };
    }

    /// <summary>
    /// Mirrors Capture, rebuilding the tree top-down through the DocumentType(Name) constructor and
    /// restoring children and assigned fields recursively.
    /// </summary>
    public DocumentType Restore()
    {
        return new DocumentType(Name)
        {
            Id = Id,
            Name = Name,
            DisplayName = DisplayName,
            ParentId = ParentId,
            ParentPath = ParentPath,
            ParentPathDisplay = ParentPathDisplay,
            DocumentTypes = Children.ConvertAll(c => c.Restore()),
            AssignedFields = AssignedFields.ConvertAll(f => f.Restore())
        };
    }
}

/// <summary>
/// Stored form of one extraction result: its validation flags, confidence bounds, training state,
/// the field it belongs to and its alternatives.
/// </summary>
public sealed class StoredExtractionResult
{
    public bool IsValidationConfirmUntrained { get; set; }
    public bool IsValidationAssignable { get; set; }
    public bool IsValidationFieldIgnored { get; set; }
    public bool IsValidationFieldRefreshRequired { get; set; }
    /// <summary>
    /// Only meaningful when the captured result was the concrete
    /// Extraction.Settings.ExtractionResult type. Any other IExtractionResult implementation stores
    /// 0 here.
    /// </summary>
    public int ValidationTableIndex { get; set; }
    public TrainingStates TrainingState { get; set; }
    public int ValidationMinConfidenceUpper { get; set; }
    public int ValidationMinConfidenceLower { get; set; }
    /// <summary>
    /// Restore calls Field.Restore() without a null check, so it expects this to be set, as Capture
    /// does.
    /// </summary>
    public StoredExtractionField Field { get; set; }
    public List<StoredAlternative> Alternatives { get; set; } = new List<StoredAlternative>();

    /// <summary>
    /// Reads through the IExtractionResult interface except for ValidationTableIndex, which needs a
    /// cast. The as cast yields null for other implementations, and ?? 0 turns that into 0.
    /// Alternatives are mapped one for one through StoredAlternative.Capture.
    /// </summary>
    public static StoredExtractionResult Capture(IExtractionResult source)
    {
        return new StoredExtractionResult
        {
            IsValidationConfirmUntrained = source.IsValidationConfirmUntrained,
            IsValidationAssignable = source.IsValidationAssignable,
            IsValidationFieldIgnored = source.IsValidationFieldIgnored,
            IsValidationFieldRefreshRequired = source.IsValidationFieldRefreshRequired,
            ValidationTableIndex = (source as Brateria.Enterprise.Activities.Extraction.Settings.ExtractionResult)?.ValidationTableIndex ?? 0,
            TrainingState = source.TrainingState,
            ValidationMinConfidenceUpper = source.ValidationMinConfidenceUpper,
            ValidationMinConfidenceLower = source.ValidationMinConfidenceLower,
            Field = StoredExtractionField.Capture(source.ExtractionField),
            Alternatives = source.Alternatives.ConvertAll(StoredAlternative.Capture)
        };
    }

    /// <summary>
    /// Always restores to the concrete ExtractionResult class, whatever type was captured. A result
    /// captured from another implementation therefore comes back as this class, with
    /// ValidationTableIndex 0.
    /// </summary>
    public IExtractionResult Restore()
    {
        return new Brateria.Enterprise.Activities.Extraction.Settings.ExtractionResult
        {
            IsValidationConfirmUntrained = IsValidationConfirmUntrained,
            IsValidationAssignable = IsValidationAssignable,
            IsValidationFieldIgnored = IsValidationFieldIgnored,
            IsValidationFieldRefreshRequired = IsValidationFieldRefreshRequired,
            ValidationTableIndex = ValidationTableIndex,
            TrainingState = TrainingState,
            ValidationMinConfidenceUpper = ValidationMinConfidenceUpper,
            ValidationMinConfidenceLower = ValidationMinConfidenceLower,
            ExtractionField = Field.Restore(),
            Alternatives = Alternatives.ConvertAll(a => a.Restore())
        };
    }
}

/// <summary>
/// Stored form of one extraction field definition. It holds the settings, an optional stored
/// locator, and only the Id and Name of the locator field.
/// </summary>
public sealed class StoredExtractionField
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public string DefaultValue { get; set; }
    public string FixedValue { get; set; }
    public bool DistinctValues { get; set; }
    public FieldTypes FieldType { get; set; }
    public FieldDataTypes FieldDataType { get; set; }
    public bool IsRequired { get; set; }
    public int MaxAlternatives { get; set; }
    public SearchTypes SearchType { get; set; }
    public TargetTypes TargetType { get; set; }
    public int AlternativeIndex { get; set; }
    public bool MergeAlternatives { get; set; }
    /// <summary>
    /// Kept separate from Locator, so the id survives even when Locator itself was null at capture.
    /// </summary>
    public Guid LocatorId { get; set; }
    public StoredLocator Locator { get; set; }
    /// <summary>
    /// Guid.Empty when the source had no LocatorField.
    /// </summary>
    public Guid LocatorFieldId { get; set; }
    /// <summary>
    /// Restore uses this name, not the id, to decide whether a locator field exists.
    /// </summary>
    public string LocatorFieldName { get; set; }

    /// <summary>
    /// Copies the field's settings directly. The locator is converted only when present, and the
    /// locator field is reduced to two values. For example, a field whose LocatorField has Id g and
    /// Name "Total" stores LocatorFieldId = g and LocatorFieldName = "Total". A field without one
    /// stores Guid.Empty and null.
    /// </summary>
    public static StoredExtractionField Capture(IExtractionField source)
    {
        return new StoredExtractionField
        {
            Id = source.Id,
            Name = source.Name,
            Description = source.Description,
            DefaultValue = source.DefaultValue,
            FixedValue = source.FixedValue,
            DistinctValues = source.DistinctValues,
            FieldType = source.FieldType,
            FieldDataType = source.FieldDataType,
            IsRequired = source.IsRequired,
            MaxAlternatives = source.MaxAlternatives,
            SearchType = source.SearchType,
            TargetType = source.TargetType,
            AlternativeIndex = source.AlternativeIndex,
            MergeAlternatives = source.MergeAlternatives,
            LocatorId = source.LocatorId,
            Locator = source.Locator == null ? null : StoredLocator.Capture(source.Locator),
            LocatorFieldId = source.LocatorField?.Id ?? Guid.Empty,
            LocatorFieldName = source.LocatorField?.Name
        };
    }

    /// <summary>
    /// Always rebuilds as a PublishedExtractionField, whatever IExtractionField implementation was
    /// captured. The locator field comes back as a new PublishedLocatorField holding only Id and
    /// Name, and only when LocatorFieldName is non-null. So a captured locator field whose Name was
    /// null restores as no locator field at all, and its stored id is dropped.
    /// </summary>
    public IExtractionField Restore()
    {
        return new PublishedExtractionField
        {
            Id = Id,
            Name = Name,
            Description = Description,
            DefaultValue = DefaultValue,
            FixedValue = FixedValue,
            DistinctValues = DistinctValues,
            FieldType = FieldType,
            FieldDataType = FieldDataType,
            IsRequired = IsRequired,
            MaxAlternatives = MaxAlternatives,
            SearchType = SearchType,
            TargetType = TargetType,
            AlternativeIndex = AlternativeIndex,
            MergeAlternatives = MergeAlternatives,
            LocatorId = LocatorId,
            Locator = Locator?.Restore(),
            LocatorField = LocatorFieldName == null ? null : new PublishedLocatorField
            {
                Id = LocatorFieldId,
                Name = LocatorFieldName
            }
        };
    }
}
