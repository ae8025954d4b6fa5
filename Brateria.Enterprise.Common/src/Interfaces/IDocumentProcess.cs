using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.Settings;
using System;
using System.Text.Json.Serialization;
using System.Collections.Generic;
using Brateria.Enterprise.Common.Helpers;

namespace Brateria.Enterprise.Common.Interfaces
{
    /// <summary>
    /// Interface describing the process document object which is instanced per process
    /// to carry out each document process.
    /// </summary>
    public interface IDocumentProcess
    {
        /// <summary>
        /// Application version from the document creator, used for later migration tasks
        /// when loaded into other versions of the service.
        /// </summary>
        string Version { get; set; }

        /// <summary>
        /// The ProcessConfig Header Id
        /// </summary>
        Guid ConfigId { get; set; }

        /// <summary>
        /// Account reference
        /// </summary>
        IAccount Account { get; }
        /// <summary>
        /// Getter side of the selected workflow. StoredSelectedWorkflow is its write-only
        /// counterpart, and the interface declares no getter for that one.
        /// </summary>
        IWorkflow ISelectedWorkflow { get; }
        IWorkflow StoredSelectedWorkflow { set; }
        Process Process { get; }

        /// <summary>
        /// Set true if the system has sent a reply to the sender.
        /// </summary>
        bool NotificationRepliedToSender { get; set; }

        /// <summary>
        /// Set true if the system has sent an error reply to the sender.
        /// </summary>
        bool NotificationRepliedErrorToSender { get; set; }

        /// <summary>
        /// Forward and admin flags mirror the reply flags above, with separate Error variants for
        /// the error path.
        /// </summary>
        bool NotificationMailForwarded { get; set; }

        bool NotificationErrorMailForwarded { get; set; }

        bool NotificationMailSentToAdmin { get; set; }

        bool NotificationErrorMailSentToAdmin { get; set; }

        /// <summary>
        /// Get or set the a counter for a created invoice
        /// </summary>
        int CounterInvoice { get; set; }

        /// <summary>
        /// List of project folders accross all activities
        /// </summary>
        Dictionary<Guid, string> ProjectFolders { get; }

        /// <summary>
        /// Id of detached activity to execute if an error occurs
        /// </summary>
        Guid NextActivityId { get; set; }

        /// <summary>
        /// Path for archive generated to store the batch states.
        /// </summary>
        string BatchStatesFolder
        {
            get;
            set;
        }

        /// <summary>
        /// The current activityId
        /// </summary>
        Guid CurrentActivityId
        {
            get;
            set;
        }

        /// <summary>
        /// Process tag for external programs
        /// </summary>
        string ProcessTag1 { get; set; }
        /// <summary>
        /// Process tag for external programs
        /// </summary>
        string ProcessTag2 { get; set; }
        /// <summary>
        /// Process tag for external programs
        /// </summary>
        string ProcessTag3 { get; set; }
        /// <summary>
        /// Process tag for external programs
        /// </summary>
        string ProcessTag4 { get; set; }
        /// <summary>
        /// Process tag for external programs
        /// </summary>
        string ProcessTag5 { get; set; }
        /// <summary>
        /// Value linked to preparation activity processTag description
        /// </summary>
        string ProcessTagDescription { get; set; }
        /// <summary>
        /// Stores all WorkflowIds for this page during execution
        /// </summary>
        List<Guid> IncludedWorkflowIds { get; set; }

        /// <summary>
        /// Add all document types currently assigned to this process to a central list
        /// </summary>
        List<DocumentType> CurrentAssignedDocumentTypes { get; set; }

        /// <summary>
        /// The document types assigned to the reclassify steps in the process
        /// </summary>
        List<DocumentType> AssignableDocumentTypes { get; set; }

        
        /// <summary>
        /// List of current document types
        /// </summary>
        List<DocumentType> CurrentDocumentTypes { get; set; }

        /// <summary>
        /// Originally imported files
        /// </summary>
        List<WorkflowDocument> OriginalImportedFiles { get; set; }

        /// <summary>
        /// List of all documents to export at all levels.
        /// </summary>
        List<WorkflowDocument> AllExportDocumentsAll { get; }

        /// <summary>
        /// List of all documents which caused export steps to error at all levels.
        /// </summary>
        List<WorkflowDocument> AllExportDocumentsError { get; }

        /// <summary>
        /// List of all documents which have been excluded from an returned batch set.
        /// </summary>
        List<WorkflowDocument> AllExportDocumentsExcluded { get; }

        /// <summary>
        /// List of all documents to export accross all levels
        /// </summary>
        List<WorkflowDocument> AllExportDocuments { get; }

        /// <summary>
        /// List of documents to export in the current activity.
        /// </summary>
        List<WorkflowDocument> Attachments { get; set; }

        /// <summary>
        /// List of all documents being exported for this activity
        /// </summary>
        List<WorkflowDocument> CurrentExportDocuments { get; }

        /// <summary>
        /// List of all documents being exported for this activity. Including all levels.
        /// </summary>
        List<WorkflowDocument> CurrentExportDocumentsAll { get; }

        /// <summary>
        /// The list of all documents in the current process including all levels. These are in hierarchical order in the sublist topology.
        /// </summary>
        List< WorkflowDocument > AllDocumentsAllLevels { get; }

        
        /// <summary>
        /// List of all documents being exported for validation in the current activity
        /// </summary>
        List<WorkflowDocument> CurrentExportDocumentsValidation { get; }

        /// <summary>
        /// List of all current batch structures
        /// </summary>
        List<StatsExportBatch> BatchStructures { get; set; }

        /// <summary>
        /// Reference to the main export/message document
        /// </summary>
        object CurrentMainObject
        {
            get;
        }

        /// <summary>
        /// Get the path of the main document. This may be a message file or a Document id where
        /// the export document is the first found or nested if in levels deeper. This value
        /// is used for the input path on an export step.
        /// </summary>
        string CurrentMainObjectPath { get; }
        /// <summary>
        /// Name counterpart of CurrentMainObjectPath. It is getter-only, so implementations derive
        /// it rather than callers assigning it.
        /// </summary>
        string CurrentMainObjectName { get; }

        /// <summary>
        /// Path of the mail file
        /// </summary>
        string CurrentMessagePath
        {
            get;
            set;
        }
        /// <summary>
        /// Folder paths for target of message folder transfer action.
        /// </summary>
        string DestMailFolder { get; set; }

        /// <summary>
        /// Folder paths for source of message folder transfer action.
        /// </summary>
        string SrcMailFolder { get; set; }

        /// <summary>
        /// Connection string used internally by the doc process
        /// </summary>
        string ConnectionStringInternal { get; }
        /// <summary>
        /// Recrusively flattens the document tree structure beginning at a certain level
        /// </summary>
        /// <param name="parentLevel"></param>
        void FlattenDocumentStructure( int parentLevel = 0 );

        /// <summary>
        /// Message file on
        /// </summary>
        string CurrentReplyMessagePath
        {
            get;
            set;
        }

        /// <summary>
        /// External api validation settings object.
        /// </summary>
        SettingsProfile ExternalActivitySettings { get; set; }
        /// <summary>
        /// External api validation settings object id. Do not treat this as a parent id. This 
        /// id reference will be substituted internally with the ExternalActivitySettings object
        /// which ultimately has it's own generated id at the end of the execution
        /// </summary>
        Guid ExternalActivitySettingsId { get; set; }

        /// <summary>
        /// Flag that is true whilst all executed external validation steps have passed or not been executed
        /// </summary>
        bool IsExternalActivityPassed { get; set; }

        /// <summary>
        /// Document ids which have been passed including validation steps for this run
        /// </summary>
        List<Guid> ProcessedClassificationIds { get; }

        string ExternalActivityImagesPath { get; set; }

        /// <summary>
        /// Gets a list of documents at a certain level
        /// </summary>
        /// <param name="parentLevel"></param>
        /// <returns></returns>
        List<WorkflowDocument> GetAllDocumentsAtLvl( int parentLevel );

        /// <summary>
        /// Getter-only reference to the list. AddException is the member declared for storing
        /// entries.
        /// </summary>
        List<ProcessException> Exceptions { get; }
        string ProcessIdExternal { get; set; }
        string ProcessCaseIdExternal { get; set; }
        string ProcessNameExternal { get; set; }
        string TenantIdExternal { get; set; }
        /// <summary>
        /// Nullable, so an absent external subset or transaction id is null rather than Guid.Empty.
        /// </summary>
        Guid? SubSetIdExternal { get; set; }
        Guid? TransactionIdExternal { get; set; }
        CreationInfo CreationInfo { get; set; }
        int OldDocumentStateExternal { get; set; }

        /// <summary>
        /// Gets a unique numeric id for the process object - useful for tracking multi threading
        /// PLEASE DO NOT USE CurrentThread.ManagedThreadId here because of difficulty mapping for reasons
        /// this may require multiple executions on different theads.
        /// </summary>
        int ProcessId { get; }
        /// <summary>
        /// Store the collected id to the executing process
        /// </summary>
        void StoreProcessId( );

        /// <summary>
        /// Store an error exception to the current process.
        /// </summary>
        /// <param name="pe">Process Error</param>
        void AddException( ProcessException pe );

        /// <summary>
        /// Removes a document from the process. If removeEmptyParents passed as true, this can cause child items
        /// to be removed too that have no parent.
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="removeEmptyParents"></param>
        void RemoveDocument(WorkflowDocument doc, bool removeEmptyParents = true);

        /// <summary>
        /// Removes specific subdocuments from a document with pageids across all levels
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="pageIndices"></param>
        List<int> RemoveDocumentPages(WorkflowDocument doc, List<int> pageIndices);

        /// <summary>
        /// Merges a number of alternatives together and returns the best of what can be determined in expected terms.
        /// </summary>
        /// <param name="alternatives"></param>
        /// <param name="descriptionValuePriority"></param>
        /// <returns></returns>
        IAlternative MergeAlternatives(List<IAlternative> alternatives, List<string> descriptionValuePriority);

        string GenerateReplyMessageFileName();
        string GenerateReplyBodyFileName();

        /// <summary>
        /// Return the local exception object path, and generate a new name for the next step if the
        /// last step executed succesfully
        /// </summary>
        string CurrentExceptionObjectPath { get; }

        /// <summary>
        /// Working folders are getter-only, so the implementation decides their location. Per
        /// OptimizeWorkingFolder, naming can be per process config header.
        /// </summary>
        string AttachmentWorkingFolder { get; }
        string ValidationWorkingFolder { get; }

        string DocumentReviewWorkingFolder { get; }
        string ZoneSelectionWorkingFolder { get; }


        string MsgWorkingFolder
        {
            get;
            set;
        }

        string InsertedFilesFolder
        {
            get;
        }
        /// <summary>
        /// Array elements stay writable through this getter even though the array reference cannot
        /// be replaced.
        /// </summary>
        int[] InsertedFilesCount { get; }

        WorkflowDocument SelectedDocument { get; set; }

        string ArchivedImportObjectFileName
        {
            get;
            set;
        }
        string ArchivedMessageReplyFileName
        {
            get;
            set;
        }


        /// <summary>
        /// Per-document message header accessors. DateReceived is a nullable DateTime, so callers
        /// must handle a document without a received date.
        /// </summary>
        string GetDocInheritedMessageId( WorkflowDocument doc );
        string GetDocInheritedMessageInReplyTo( WorkflowDocument doc );
        string GetDocInheritedMessageThreadIndex( WorkflowDocument doc );
        DateTime? GetDocInheritedMessageDateReceived( WorkflowDocument doc );
        string GetDocInheritedMessageSubject( WorkflowDocument doc );
        MailAddress GetDocInheritedMessageFrom( WorkflowDocument doc );
        List<MailAddress> GetDocInheritedMessageTo( WorkflowDocument doc );
        List<MailAddress> GetDocInheritedMessageCC( WorkflowDocument doc );
        /// <summary>
        /// Default interface implementation that returns Id. An implementing type may supply its
        /// own body.
        /// </summary>
        public Guid PreparationExecutionId => Id;

        /// <summary>
        /// This is the primary id of the process object.
        /// </summary>
        Guid Id { get; set; }


        /// <summary>
        /// Extraction results for the process execution
        /// </summary>
        IExtractionResults ExtractionResults { get; set; }

        /// <summary>
        /// Get or set the Importinfo object for the current context.
        /// </summary>
        ImportInfo Info { get; set; }

        /// <summary>
        /// Media filenames have been modified so adjust accordingly
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="oldName"></param>
        /// <param name="newName"></param>
        void UpdateMediaNames(WorkflowDocument doc, string oldName, string newName);

        /// <summary>
        /// Reclassify a workflow document with an old document type name to a new one without
        /// having to deal with Id's.
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="docTypeName"></param>
        /// <param name="removeExistingTypes"></param>
        void ReclassifyDoc(WorkflowDocument doc, string docTypeName, bool removeExistingTypes, SettingsProfile settings);

        #region Attaching the Extraction Database
        /// <summary>
        /// Update ext info db from instantiated documents
        /// </summary>
        void UpdateExtInfoDb(List<string> typesToIgnore, object? sqlDbContext = null, int validConfLevel = -1);
        /// <summary>
        /// Update only the PageCount of each ExtInfo record regardless of includeAttachments,
        /// using the last non-unknown/error doc type per MessageId.
        /// Called once after all ProcessDoc steps complete. If no ExtInfo record exists
        /// for a MessageId a minimal one is created for PageCount only.
        /// </summary>
        void UpdateExtInfoDbPageCountInit();
        /// <summary>
        /// Read the ext info db
        /// </summary>
        /// <param name="orderByDateReceived"></param>
        /// <param name="sqlDbContext"></param>
        List<ExtInfo> GetExtInfoList(bool orderByDateReceived = false, object? sqlDbContext = null); 
        #endregion

        /// <summary>
        /// Creates an import session from a classified document.
        /// </summary>
        IPublicationSession OpenPublicationSession(Int32 dossierId, Int32 documentId);

        /// <summary>
        /// Temporary holder for additional stored batch fields before they're
        /// migrated to the workflow document representation once a document is stored.
        /// The reason this is stored here is because extraction is executed against
        /// the batch in eclassifybatchfields and needs to also be executed against
        /// other properties referencing the document (attachment size) only when the
        /// document is attributed after these steps.
        /// </summary>
        List<ImportField> ImportBatchFields { get; set; }

        /// <summary>
        /// Used to relate to the last insertion activityId during a partial validation
        /// </summary>
        Guid PartialValidationActivityId { get; set; }

        /// <summary>
        /// Flag that stops the doc process saving partial validation steps
        /// </summary>
        bool PartialValidationSuspended { get; set; }

        /// <summary>
        /// Separate from PartialValidationSuspended above, so implementations must carry both
        /// flags.
        /// </summary>
        bool PartialValidationPrevention { get; set; }

        /// <summary>
        /// Start time and date of the current process execution for access to external methods which need to know this value e.g. ServiceNow.
        /// </summary>
        DateTime StartProcessTime { get; set; }

        /// <summary>
        /// License counters are settable directly. UpdateAnonLicense is also declared to raise the
        /// page and document counts.
        /// </summary>
        int DocLicenseCount { get; set; }
        int AdvLicenseCount { get; set; }
        int AnoPageLicenseCount { get; set; }

        /// <summary>
        /// Number of pages currenly being processed.
        /// </summary>
        int PageCount { get; set; }

        /// <summary>
        /// A helper method to increase the page and total document counts.
        /// </summary>
        /// <param name="pageLicenseCnt"></param>
        /// <param name="pageCount"></param>
        void UpdateAnonLicense(int pageLicenseCnt, int pageCount);

        List<string> MailFolderCollection { get; set; }

        /// <summary>
        /// Preselected static database definitions used during classification and validation.
        /// </summary>
        List<ILocator> StoredLocators { get; set; }

        /// <summary>
        /// Preselected static database definitions used during classification and validation.
        /// </summary>
        List<IDatabase> StoredDatabases { get; set; }

        /// <summary>
        /// Preselected validation rules used during classification and validation.
        /// </summary>
        List<IValidationRule> StoredValidationRules { get; set; }

        /// <summary>
        /// Preselected formatters used during classification and validation.
        /// </summary>
        List<IFieldFormatter> StoredFormatters { get; set; }

        /// <summary>
        /// Preselected profile settings used during classification and validation.
        /// </summary>
        List<SettingsProfile> StoredProfiles { get; set; }

        /// <summary>
        /// Optimized working folder naming means that each process config header has
        /// its own working folder.
        /// </summary>
        bool OptimizeWorkingFolder { get; }

        /// <summary>
        /// Generate a field result belonging to a document
        /// </summary>
        /// <param name="document"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        IExtractionResult GenerateDocumentFieldResult(WorkflowDocument document, string name);

        /// <summary>
        /// Generate a field result belonging to a batch
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        IExtractionResult GenerateBatchFieldResult(string name);

        /// <summary>
        /// Translation sets for the current process iteration. These can populate
        /// dynamic values used by reporting and logging. The outer dictionary is keyed
        /// by the parent object id, with a subdictionary keyed by the translation
        /// namespace id referencing a translation value. The translation id
        /// comes from the stored trt list in the rule object container.
        /// </summary>
        Dictionary<string, TranslationSet> Translations { get; set; }

        /// <summary>
        /// Null means no override of the finalization logic is set.
        /// </summary>
        FinalizeLogic? OverrideFinalizationLogic { get; set; }

        /// <summary>
        /// Null means no override path. MailTargetFolderProcessingPath below is non-nullable and
        /// has no override counterpart.
        /// </summary>
        string? OverrideMailTargetFolderProcessedPath { get; set; }

        string? OverrideMailTargetFolderErrorPath { get; set; }

        string MailTargetFolderProcessingPath { get; set; }

        string UniqueUri { get; set; }

        string ApiImportFolder { get; }

        int ImportedObjectId { get; set; }

        /// <summary>
        /// Per-account temporary folder to write asynchronously generated files to. Log activities use this
        /// folder automatically.
        /// </summary>
        string AccountTempFolder { get; }

        IExtractionPattern GenerateExtractionPattern();
    }
}
