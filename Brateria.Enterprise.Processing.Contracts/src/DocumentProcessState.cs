/*
 * Holds the serializable state for processing one imported document: its ids, external process
 * keys, timings, working-folder paths, attachments and the linked process entity. The constructor
 * fills the collections and EntityProcess and gives each new state a fresh Id. ProcessId reads the
 * entity's id and falls back to ProcessIdTemp, which StoreProcessId copies from the entity.
 * GenerateWorkingFolder derives the folder tree from a root, an account name and a mail index,
 * then creates it on disk. OriginalJson is kept out of JSON and is used by the serializer to merge
 * the loaded document back on save.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Newtonsoft.Json;

namespace Brateria.Enterprise.Processing.Contracts;

[Serializable]
public class DocumentProcessState
{
    // -------------------------------------------------------------------
    // General (state-specific)

    public Guid PreparationExecutionId { get; set; } = Guid.NewGuid();

    /// <summary>
    /// Lists start empty rather than null. Id is random per instance, and a deserialized value
    /// replaces it.
    /// </summary>
    public DocumentProcessState()
    {
        EntityProcess = new Process();
        Attachments = [];
        OriginalImportedFiles = [];
        ImportBatchFields = [];
        Id = Guid.NewGuid();
    }

    // -------------------------------------------------------------------
    // General

    // Product version used to create this state snapshot.
    public string? Version { get; set; }

    /// <summary>
    /// Returned as text by the resolver's REPORTOBJECTID token.
    /// </summary>
    public int ImportedObjectId { get; set; }
    public List<ImportField> ImportBatchFields { get; set; }

    /// <summary>
    /// These paths are null until GenerateWorkingFolder sets them.
    /// </summary>
    public string? RootWorkingFolder { get; set; }
    public string? AccountTempFolder { get; set; }
    public string? SessionWorkingFolder { get; set; }
    public string? MsgWorkingFolder { get; set; }
    public string? AttachmentWorkingFolder { get; set; }
    public string? ValidationWorkingFolder { get; set; }
    public string? DocumentReviewWorkingFolder { get; set; }
    public string? ZoneSelectionWorkingFolder { get; set; }
    public string? InsertedFilesFolder { get; set; }
    public string? BatchStatesFolder { get; set; }
    public string? ApiImportFolder { get; set; }

    // -------------------------------------------------------------------
    // General (Content)

    public string? ProcessTag1 { get; set; }
    public string? ProcessTag2 { get; set; }
    public string? ProcessTag3 { get; set; }
    public string? ProcessTag4 { get; set; }
    public string? ProcessTag5 { get; set; }
    public string? ProcessTagDescription { get; set; }

    // -------------------------------------------------------------------
    // General

    public bool IsSkipAllBeforeValidation { get; set; }

    // -------------------------------------------------------------------
    // External process keys.

    public string? ProcessIdExternal { get; set; }
    public string? ProcessCaseIdExternal { get; set; }
    public string? ProcessNameExternal { get; set; }
    public string? TenantIdExternal { get; set; }
    /// <summary>
    /// A null value resolves to an empty string for the EXTSUBSETID token.
    /// </summary>
    public Guid? SubSetIdExternal { get; set; }
    public Guid? TransactionIdExternal { get; set; }
    public int OldDocumentStateExternal { get; set; }

    // -------------------------------------------------------------------
    // Internal mutable/persistent state workflow

    public int ProcessIdTemp { get; set; }

    /// <summary>
    /// Entity id 42 gives 42. An entity id of 0 or a null entity gives ProcessIdTemp instead.
    /// </summary>
    public int ProcessId
    {
        get => EntityProcess is not null && EntityProcess.Id != 0 ? EntityProcess.Id : ProcessIdTemp;
    }

    public List<WorkflowDocument> Attachments { get; set; }

    public Guid AccountSettingsId { get; set; }
    public Guid WorkflowId { get; set; }
    public int IndexInMessageCollection { get; set; }
    public DateTime StartProcessTime { get; set; }
    public DateTime EndProcessTime { get; set; }
    public DateTime StartRuleMatchTime { get; set; }
    public DateTime EndRuleMatchTime { get; set; }
    public DateTime StartDownloadTime { get; set; }
    public DateTime EndDownloadTime { get; set; }
    public CreationInfo CreationInfo { get; set; }

    public Process Process
    {
        get => EntityProcess;
    }
    public InitProcessActions InitProcessAction { get; set; }
    public List<WorkflowDocument> OriginalImportedFiles { get; set; }
    /// <summary>
    /// Exposed to text through the resolver's GUIDGLOBAL token.
    /// </summary>
    public Guid Id { get; set; }

    [NonSerialized]
    public Process? EntityProcess;
    /// <summary>
    /// The resolver reads FolderName from this with a null check.
    /// </summary>
    public ImportInfo Info { get; set; }

    /// <summary>
    /// Set only by the serializer's Deserialize and read by its Serialize to keep JSON members this
    /// class does not map.
    /// </summary>
    [JsonIgnore]
    internal Newtonsoft.Json.Linq.JObject? OriginalJson { get; set; }

    /// <summary>
    /// EntityProcess must be non-null here, or this throws NullReferenceException. The copied id
    /// keeps ProcessId meaningful once the entity is gone.
    /// </summary>
    public void StoreProcessId()
    {
        ProcessIdTemp = EntityProcess!.Id;
    }

    /// <summary>
    /// Layout: root/account/host_serviceIndex_timestamp/mail/{A,V,DR,Z,I,P,API}. The account and
    /// mail parts are cut to 10 characters.
    /// </summary>
    public void GenerateWorkingFolder(string rootFolder, string accountName, string mailIndex, int serviceIndex = 0)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootFolder);
        RootWorkingFolder = rootFolder;

        AccountTempFolder = Path.Combine(RootWorkingFolder, TruncatePathPart(accountName));

        // An existing session folder is reused, so repeated calls for further mails share one
        // session. Directory.Exists returns false for null, so a new state always builds a new
        // one.
        if (!Directory.Exists(SessionWorkingFolder))
        {
            SessionWorkingFolder = Path.Combine(
                AccountTempFolder,
                $"{System.Net.Dns.GetHostName()}_{serviceIndex}_{DateTime.Now:yyyyMMddhhmmssfff}");
        }

        MsgWorkingFolder = Path.Combine(SessionWorkingFolder, TruncatePathPart(mailIndex));
        AttachmentWorkingFolder = Path.Combine(MsgWorkingFolder, "A");
        ValidationWorkingFolder = Path.Combine(MsgWorkingFolder, "V");
        DocumentReviewWorkingFolder = Path.Combine(MsgWorkingFolder, "DR");
        ZoneSelectionWorkingFolder = Path.Combine(MsgWorkingFolder, "Z");
        InsertedFilesFolder = Path.Combine(MsgWorkingFolder, "I");
        BatchStatesFolder = Path.Combine(MsgWorkingFolder, "P");
        ApiImportFolder = Path.Combine(MsgWorkingFolder, "API");

        // CreateDirectory makes missing parents and ignores existing folders, so repeated calls
        // succeed.
        foreach (var folder in new[] {
            RootWorkingFolder,
            AccountTempFolder,
            SessionWorkingFolder,
            MsgWorkingFolder,
            AttachmentWorkingFolder,
            ValidationWorkingFolder,
            DocumentReviewWorkingFolder,
            ZoneSelectionWorkingFolder,
            InsertedFilesFolder!,
            BatchStatesFolder,
            ApiImportFolder
        })
        {
            Directory.CreateDirectory(folder);
        }
    }

    /// <summary>
    /// "Accounting Dept:" loses ':' and becomes "Accounting". Null or whitespace gives "", and
    /// Path.Combine then returns the parent path itself.
    /// </summary>
    private static string TruncatePathPart(string? value)
    {
        var part = RemoveInvalidPathChars(value);
        return part.Length > 10 ? part[..10] : part;
    }

    private static string RemoveInvalidPathChars(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;

        var invalidChars = Path.GetInvalidFileNameChars();
        return new string(value.Where(character => !invalidChars.Contains(character)).ToArray()).Trim();
    }

}
