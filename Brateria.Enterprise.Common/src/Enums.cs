using System.ComponentModel;

namespace Brateria.Enterprise.Common;

/// <summary>
/// The three negative members sit below Ready (0). Values are explicit, so reordering members does
/// not change their numbers.
/// </summary>
public enum ActivityStates
{
    MoveToError = -10,
    MoveToProcessed = -9,
    Delete = -8,
    Ready = 0,
    Suspended = 1,
    Completed = 2,
    Rejected = 3,
    Reserved = 4,
    Error = 5,
    Missing = 6,
    Processing = 7,
    Outdated = 8,
    SuspendedExternal = 9,
    PauseIgnoreErrorTimeOut = 10,
    PauseManual = 11,
    AgentWait = 12,
    // The pause after a time-out, beside the two pause reasons above (ReportDataHandler moves
    // each into a ProcessState of its own).
    PauseTimeOut = 13
}

/// <summary>
/// Values are explicit and not contiguous (12, 18, 20–22, 26, 34 and 35 are absent). The compiler
/// accepts duplicate values, so a new member needs a number not already taken.
/// </summary>
public enum ActivityTypes
{
    ModuleReporting = -16,
    ModuleDocReview = -15,
    ModuleZoneSelection = -14,
    Workflow = -11,
    Condition = -10,
    CompletionProcessed = -9,
    CompletionError = -8,
    RuleCondition = -7,
    Ignore = -6,
    ModuleMonitor = -4,
    ModuleValidation = -3,
    Other = -2,
    Import = 0,
    ExportGeneral = 1,
    NotificationsImpFw = 2,
    NotificationsImpReply = 3,
    NotificationsImpOther = 4,
    NotificationsErrFw = 5,
    NotificationsErrReply = 6,
    NotificationsErrOther = 7,
    Archiving = 8,
    ArchivingError = 9,
    AnnotationBarcode = 10,
    AnnotationText = 11,
    Extraction = 13,
    Separation = 14,
    Merging = 15,
    Conversion = 16,
    Classification = 17,
    ExportKofaxCapture = 19,
    Removal = 23,
    Validation = 24,
    FileInsertion = 25,
    ExportAlfresco = 27,
    Packaging = 28,
    Sorting = 29,
    Scripting = 30,
    Recognition = 31,
    Routing = 32,
    ZoneRemoval = 33,
    ZoneSelection = 36,
    DocReview = 37,
    DupRemoval = 38,
    ScriptingError = 39,
    ExportExtInfo = 40,
    DownloadResult = 41,
    StufImporter = 42,
    StufExporter = 43,
    MipHandler = 44,
    ExportDossierManager = 45,
    PdfTagging = 46,
    ElasticFeeder = 47,
    MetadataInventory = 48,
    MetadataCleaning = 49,
    Inventory = 50,
    Agent = 51,
    SoevCollectionFeeder = 52,
    Redaction = 53,
    ContentFilter = 54,
    MetadataInventoryError = 55,
    MetadataCleaningError = 56,
    HttpError = 57,
    InventoryError = 58,
    MergeError = 59,
    PiiError = 60,
    SendToError = 61,
    StoredProcedure = 62,
    Queue = 63,
    AnonymizeAsync = 64,
    // Internal activity types, which the ConfigCli does not add to a workflow.
    GenericActivity = 65,
    ApiActivity = 66,
    DocumentUploadActivity = 67,
    DatabaseRegexActivity = 68,
    PostProcessActivity = 69,
    ConversionActivity = 70,
    DatabaseActivity = 71,
    ConfigValidationActivity = 72,
    ClassBuilderTrainActivity = 73,
    ExcelImportActivity = 74
}

/// <summary>
/// Numbers are sparse. Description holds the display name, which differs from the member name:
/// AbbyyBase shows as "Advanced Recognition".
/// </summary>
public enum Addons
{
    [Description("Kofax Capture")]
    KofaxCapture = 0,
    [Description("Advanced Recognition")]
    AbbyyBase = 4,
    [Description("Advanced Pdf")]
    AbbyyPdf = 5,
    [Description("Handprint Recognition")]
    AbbyyIcr = 6,
    [Description("Advanced Classification")]
    AbbyyClassification = 7,
    [Description("Classifier")]
    Classifier = 13,
    [Description("Archive")]
    Archive = 14,
    [Description("Information Protection")]
    Mip = 15
}

public enum Applications
{
    FileImport = 0,
    MailImport = 1,
    Designer = 2
}

public enum AuthenticationTypes
{
    Undefined = -1,
    AzureAd = 0,
    Windows = 1,
    Saml2 = 2,
    InternalJwtToken = 3,
    OAuth = 4,
    JwtToken = 5,
    Database = 6
}

public enum CallbackStates
{
    ValidationReady = 0,
    DownloadReady = 1,
    ProcessStarted = 2
}

public enum ClaimGroups
{
    Modules = 0,
    Profiles = 1,
    Accounts = 2,
    Workflows = 3,
    Projects = 4,
    Other = 5
}

/// <summary>
/// Claims are grouped by number: Val* 1–9, Zs* 11–17, Dr* 21–23, API and download 30–32, A_*
/// 101–103. AllActions sits apart at -1.
/// </summary>
public enum ClaimTypesGeneral
{
    AllActions = -1,
    ValAllActions = 1,
    ValProcessDelete = 3,
    ValProcessReject = 4,
    ValProcessMoveTo = 5,
    ValAdminButtons = 6,
    ValTraining = 7,
    ValCustom1 = 8,
    ValCustom2 = 9,
    ZsAllActions = 11,
    ZsBatchEditing = 12,
    ZsPreviews = 13,
    ZsDocEditing = 14,
    ZsBWListing = 17,
    DrAllActions = 21,
    DrAdminButtons = 22,
    DrBatchEditing = 23,
    ApiImport = 30,
    ApiQuery = 31,
    DownloadResult = 32,
    A_ViewAllUsers = 101,
    A_ViewAllLabels = 102,
    A_ViewOverviewDm = 103
}

/// <summary>
/// Numeric order does not follow keep/clear: Clear (4) comes after Error (3).
/// </summary>
public enum EmbeddedFileHandling
{
    [Description("Ignore attachments and keep original")]
    Ignore = 0,
    [Description("Extract attachments and keep original")]
    Parse = 1,
    [Description("Extract attachments and clear original")]
    ParseAndClear = 2,
    [Description("Raise error")]
    Error = 3,
    [Description("Ignore attachments and clear original")]
    Clear = 4
}

/// <summary>
/// Shares descriptions with MsGraphAuthTypes but not numbers (Ropc is 1 in both, client credentials
/// is 2 here and 0 there). Converting between the two must go by member, not by integer.
/// </summary>
public enum ExchangeAuthTypes
{
    [Description("Basic")]
    Basic = 0,
    [Description("OAuth 2.0 - ROPC")]
    Ropc = 1,
    [Description("OAuth 2.0 - Client Credentials")]
    ClientCreds = 2
}

public enum ExchangeMailProtocols
{
    [Description("EWS")]
    Ews = 0,
    [Description("Microsoft Graph")]
    MsGraph = 1
}

public enum ExecutingAssembly
{
    Designer = 0,
    Service = 1,
    Portal = 2,
    ValidationPreview = 3,
    Unknown = -1,
    // The ConfigCli (its test runs included).
    Inspection = 4,
    // A Windows service host of its own, in which the doc reviewer makes no pages and no export.
    WinService = 5,
    // A tester host of its own, under which PDFs are not read for their existing text.
    BrateRiaTester = 6
}

public enum ExecutionModes
{
    Debug = 0,
    Release = 1
}

/// <summary>
/// All is -1; the concrete actions start at 2.
/// </summary>
public enum InitProcessActions
{
    All = -1,
    MatchRuleIgnored = 2,
    MatchRuleFinalizeOnly = 3,
    MatchRuleImported = 4,
    ErrorDownload = 5,
    ErrorOther = 6,
    ErrorRuleMatching = 7,
    // A batch started through an account's rules flow, and a reprocess batch created from an
    // existing one (its licence counts are written again).
    RulesFlow = 8,
    CreateReprocess = 9
}

/// <summary>
/// How a locator gets its text. FormatLocator stores the mode as its integer value.
/// </summary>
public enum LocatorOcrTypes
{
    AlwaysUseAbbyy = 0,
    UseAdvancedIfNoTextExists = 1,
    ExistingTextOnly = 2
}

public enum MessageSaveFormats
{
    EML = 0,
    MSG = 1,
    MHTML = 2,
    PstFormat = 3
}

/// <summary>
/// AllModules is -1, outside the 1–12 range of real modules.
/// </summary>
public enum Modules
{
    [Description("[All Modules]")]
    AllModules = -1,
    Validation = 1,
    Monitor = 2,
    Reporting = 3,
    Administration = 4,
    ZoneSelection = 5,
    ImportBatch = 6,
    MonitorLog = 7,
    DocReview = 8,
    Overview = 9,
    ReportingCustom = 10,
    Inventory = 11,
    SelectionListValidation = 12
}

/// <summary>
/// ClientCredentials is 0 here but 2 in ExchangeAuthTypes.
/// </summary>
public enum MsGraphAuthTypes
{
    [Description("OAuth 2.0 - Client Credentials")]
    ClientCredentials = 0,
    [Description("OAuth 2.0 - ROPC")]
    Ropc = 1,
    [Description("OAuth 2.0 - Device Code")]
    DeviceCode = 2
}

public enum OracleConnectionTypes
{
    EzConnect = 0,
    TNS = 1,
    DataSource = 2
}

public enum OriginTypes
{
    Other = 0,
    Body = 1,
    BodyReply = 2,
    Msg = 3,
    MsgReply = 4,
    Folder = 5,
    InsertedFile = 6,
    DuplicatedFile = 7,
    PackagedFile = 8,
    GeneratedExportFile = 9,
    EmbeddedMsg = 10,
    Archive = 11,
    EmbeddedFile = 12,
    Ignore = 13,
    // Origins that the code names and tests for, but that none of the members above means.
    Import = 14,
    SourceImport = 15,
    Indexed = 16,
    SplitParent = 17
}

/// <summary>
/// The negative All* members lie outside the range of concrete states, which start at 1.
/// </summary>
public enum ProcessStates
{
    AllExternal = -3,
    AllError = -2,
    All = -1,
    Processed = 1,
    Error = 3,
    Validating = 4,
    UserDeleted = 5,
    UserDeletedReprocess = 6,
    UserDeletedMoved = 7,
    WorkflowPending = 8,
    UserDeletedForced = 9,
    UnfinishedImport = 10,
    ImportPending = 12,
    RuleMatchPending = 13,
    ReprocessPending = 14,
    SendToErrorPending = 15,
    DeletionPending = 16,
    ApiImportPending = 18,
    UserImportPending = 19,
    ExternalCancellationPending = 20,
    UserCancelledExternal = 21,
    ExternalSuspendedPending = 22,
    UserSuspendedExternal = 23,
    SendToProcessedPending = 24,
    Unknown = 0,
    ResumePending = 25,
    // The process states of a pause (ReportDataHandler): after a time-out, after a time-out that
    // ignores errors, and while an agent step waits. The importer resumes none of them.
    Paused = 26,
    PausedIgnoreErrors = 27,
    AgentWait = 28
}

public enum RecognitionExportTypes
{
    None = 0,
    Custom = 1,
    Anonymize = 2,
    Classification = 3,
    Pdf = 4,
    RedactedPdf = 5
}

public enum RelationalDbTypes
{
    SqlServer = 0,
    Oracle = 1,
    Odbc = 2,
    PostgreSql = 3,
    MySql = 4
}

public enum RuleContainerTypes
{
    Workflow = 0,
    RuleCondition = 1,
    Completion = 2,
    Ignore = 3
}

public enum RulePasteLogic
{
    Keep = 0,
    Duplicate = 1,
    Overwrite = 2,
    Cancel = 3
}

/// <summary>
/// Where an extraction field's value comes from, stored as its integer value. Negative values need
/// no locator (-2 reads an import field named by the fixed value); the numbers 0-4 are those of the
/// scripting mirror SCExtractionField.SearchTypes.
/// </summary>
public enum SearchTypes
{
    Disabled = -3,
    SearchDatabaseUploadFile = -2,
    SearchFixedValue = -1,
    Barcode = 0,
    Format = 1,
    SearchTable = 2,
    SearchZone = 3,
    SearchDatabase = 4,
    SearchInvoice = 5,
    SearchTrainable = 6,
    SearchFunctionFile = 7,
    SearchClassifier = 8,
    SearchSelectionListClassification = 9,
    SearchOnnxClassifier = 10,
    SearchSelectionList = 11,
    SearchNlp = 12,
    SearchMailHeader = 13,
    Script = 14,
    Combo = 15
}

/// <summary>
/// Description gives the key combination with "+", which an identifier cannot contain. F5–F12 need
/// none because their names already read correctly.
/// </summary>
public enum Shortcuts
{
    None = 0,
    F5 = 1,
    F6 = 2,
    F7 = 3,
    F8 = 4,
    F9 = 5,
    F10 = 6,
    F11 = 7,
    F12 = 8,
    [Description("SHIFT+F5")]
    SHIFT_F5 = 9,
    [Description("SHIFT+F6")]
    SHIFT_F6 = 10,
    [Description("SHIFT+F7")]
    SHIFT_F7 = 11,
    [Description("SHIFT+F8")]
    SHIFT_F8 = 12,
    [Description("SHIFT+F9")]
    SHIFT_F9 = 13,
    [Description("SHIFT+F10")]
    SHIFT_F10 = 14,
    [Description("SHIFT+F11")]
    SHIFT_F11 = 15,
    [Description("SHIFT+F12")]
    SHIFT_F12 = 16,
    [Description("CTRL+F5")]
    CTRL_F5 = 17,
    [Description("CTRL+F6")]
    CTRL_F6 = 18,
    [Description("CTRL+F7")]
    CTRL_F7 = 19,
    [Description("CTRL+F8")]
    CTRL_F8 = 20,
    [Description("CTRL+F9")]
    CTRL_F9 = 21,
    [Description("CTRL+F10")]
    CTRL_F10 = 22,
    [Description("CTRL+F11")]
    CTRL_F11 = 23,
    [Description("CTRL+F12")]
    CTRL_F12 = 24,
    [Description("CTRL+SHIFT+F5")]
    CTRL_SHIFT_F5 = 25,
    [Description("CTRL+SHIFT+F6")]
    CTRL_SHIFT_F6 = 26,
    [Description("CTRL+SHIFT+F7")]
    CTRL_SHIFT_F7 = 27,
    [Description("CTRL+SHIFT+F8")]
    CTRL_SHIFT_F8 = 28,
    [Description("CTRL+SHIFT+F9")]
    CTRL_SHIFT_F9 = 29,
    [Description("CTRL+SHIFT+F10")]
    CTRL_SHIFT_F10 = 30,
    [Description("CTRL+SHIFT+F11")]
    CTRL_SHIFT_F11 = 31,
    [Description("CTRL+SHIFT+F12")]
    CTRL_SHIFT_F12 = 32
}

public enum SrcApplications
{
    Other = 0,
    ExtractionActivity = 1,
    ValidationActivity = 2,
    ClassificationActivity = 3,
    SortActivity = 4,
    ActivityConditions = 5,
    ValidationModule = 6,
    FlowConditions = 7
}

/// <summary>
/// The numbers 5, 24 and 26 are unused. HTML and TIF each cover two extensions, as their
/// descriptions show.
/// </summary>
public enum SupportedFileFormats
{
    Other = -1,
    DOC = 0,
    DOCX = 1,
    RTF = 2,
    TXT = 3,
    ODT = 4,
    [Description("HTM/HTML")]
    HTML = 6,
    XML = 7,
    XLS = 8,
    XLSX = 9,
    CSV = 10,
    ODS = 11,
    XLSM = 12,
    PPT = 13,
    POT = 14,
    PPS = 15,
    PPTX = 16,
    POTX = 17,
    PPSX = 18,
    PDF = 19,
    PDFSigned = 20,
    PDFProtected = 21,
    PDFText = 22,
    [Description("TIF/TIFF")]
    TIF = 23,
    GIF = 25,
    [Description("JPG/JPEG")]
    JPG = 27,
    PNG = 28,
    BMP = 29,
    DWG = 30,
    DXF = 31,
    PSD = 32,
    HEIC = 33
}

public enum SupportedFileFormatsCad
{
    DWG = 0
}

/// <summary>
/// Numbered from 0, unlike SupportedFileFormats: CSV is 2 here and 10 there. Map by name, not by
/// casting.
/// </summary>
public enum SupportedFileFormatsExcel
{
    XLS = 0,
    XLSX = 1,
    CSV = 2,
    ODS = 3,
    XLSM = 4
}

public enum SupportedFileFormatsImages
{
    TIF = 0,
    GIF = 2,
    JPG = 4,
    PNG = 5,
    BMP = 6,
    DXF = 8,
    PSD = 9,
    HEIC = 10
}

/// <summary>
/// Every member has the same number as its namesake in SupportedFileFormats (XLS 8, HEIC 33), so a
/// cast between the two keeps the format.
/// </summary>
public enum SupportedFileFormatsOrf
{
    XLS = 8,
    XLSX = 9,
    ODS = 11,
    PPT = 13,
    POT = 14,
    PPS = 15,
    PPTX = 16,
    PPSX = 18,
    PDF = 19,
    TIF = 23,
    GIF = 25,
    JPG = 27,
    PNG = 28,
    BMP = 29,
    DWG = 30,
    DXF = 31,
    PSD = 32,
    HEIC = 33
}

/// <summary>
/// Each value is 19 below SupportedFileFormats: PDFText is 3 here and 22 there.
/// </summary>
public enum SupportedFileFormatsPdf
{
    PDF = 0,
    PDFSigned = 1,
    PDFProtected = 2,
    PDFText = 3
}

/// <summary>
/// Each value is 13 below SupportedFileFormats: PPSX is 5 here and 18 there.
/// </summary>
public enum SupportedFileFormatsPowerPoint
{
    PPT = 0,
    POT = 1,
    PPS = 2,
    PPTX = 3,
    POTX = 4,
    PPSX = 5
}

/// <summary>
/// DOC to XML match SupportedFileFormats by number. HTM (5) has no member there, where HTML covers
/// both extensions.
/// </summary>
public enum SupportedFileFormatsWord
{
    DOC = 0,
    DOCX = 1,
    RTF = 2,
    TXT = 3,
    ODT = 4,
    HTM = 5,
    HTML = 6,
    XML = 7
}

/// <summary>
/// What an extraction field's locator searches, stored as its integer value. Variable (a field
/// without a table locator) searches the document. The numbers 0-3 are those of the scripting
/// mirror SCExtractionField.TargetTypes.
/// </summary>
public enum TargetTypes
{
    Document = 0,
    Body = 1,
    Subject = 2,
    SubjectBody = 3,
    BodyHtml = 4,
    AttachmentsFilename = 5,
    SubjectBodyAttachmentsFilename = 6,
    SubjectBodyAttachmentsFilenameDocument = 7
}

public enum UserColumnTypes
{
    Id = 0,
    ActivityName = 1,
    ProcessTag1 = 2,
    ProcessTag2 = 3,
    ProcessTag3 = 4,
    ProcessTag4 = 5,
    ProcessTag5 = 6,
    ProcessTagDesc = 7,
    State = 8,
    AccountName = 9,
    WorkflowName = 10,
    LastUser = 11,
    Priority = 12,
    DocCount = 13,
    LastNote = 14,
    ImportObjectType = 15,
    DateCreated = 16,
    UserCreated = 17
}

/// <summary>
/// Values step by 10.
/// </summary>
public enum UserSettingTypes
{
    ValCols = 0,
    DrCols = 10,
    ZsCols = 20,
    MonitorCols = 30
}

public enum ValidationExportQuality
{
    High = 0,
    Normal = 1,
    Low = 2
}

public enum ValidationFormLookupTypes
{
    ValidationRule = 0,
    LocalDatabase = 2,
    RelationalDatabase = 3
}

public enum ZipFileFormats
{
    [Description("ZIP")]
    Zip = 0,
    [Description("RAR")]
    Rar = 1,
    [Description("7Z")]
    Sevenz = 2
}

/// <summary>
/// The kind of a zone locator field, stored as its integer value; ZoneLocator picks the field class
/// by it when loading.
/// </summary>
public enum ZoneLocatorFieldTypes
{
    Text = 0,
    Omr = 1,
    Barcode = 2,
    Zone = 3,
    Group = 4,
    Registration = 5,
    /// <summary>
    /// A zone that reads the file path; the zone template designer offers no test for it.
    /// </summary>
    FilePath = 6
}

/// <summary>
/// The module an activity sent a document to (WorkflowDocument.ActiveProfileType).
/// </summary>
public enum ActiveProfileType
{
    None = 0,
    Validation = 1,
    ZoneSelection = 2,
    DocReview = 3
}

/// <summary>
/// How a document came into its dossier (WorkflowDocument.DossierOrigin): not from a batch file, from a
/// batch file, or from an unstructured batch file ("ongestructureerd").
/// </summary>
public enum DossierOrigins
{
    None = 0,
    Batchfile = 1,
    BatchFileOrongestructureerd = 2
}
