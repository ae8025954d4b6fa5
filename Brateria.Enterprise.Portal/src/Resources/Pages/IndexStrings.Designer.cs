namespace Brateria.Enterprise.Portal.Resources.Pages;

/// <summary>
/// Strongly-typed accessors for Index.resx.
/// </summary>
public static class IndexStrings
{
    public const string Reporting = "Reporting";
    public const string Inventory = "Inventory";
    public const string Dashboard = "Dashboard";
    public const string Monitor = "Monitor";
    public const string Admin = "Admin";
    public const string LogIn = "Login";
    public const string LogOut = "Logout";
    public const string Refresh = "Refresh";
    public const string Import = "Import";
    public const string Overview = "Overview";
    public const string Search = "Search";
    public const string Cancel = "Cancel";

    public const string List_Id = "List_Id";
    public const string List_ActivityState = "List_ActivityState";
    public const string List_ActivityName = "List_ActivityName";
    public const string List_TypeString = "List_TypeString";
    public const string List_Note = "List_Note";
    public const string List_User = "List_User";
    public const string List_UserCreation = "List_UserCreation";
    public const string List_NbrDocs = "List_NbrDocs";
    public const string List_CreationDate = "List_CreationDate";
    public const string List_ObjectType = "List_ObjectType";
    public const string List_Priority = "List_Priority";
    public const string List_Description = "List_Description";

    public const string Activity_Status_Completed = "Activity_Status_Completed";
    public const string Activity_Status_Error = "Activity_Status_Error";
    public const string Activity_Status_Processing1 = "Activity_Status_Processing1";
    public const string Activity_Status_Processing2 = "Activity_Status_Processing2";
    public const string Activity_Status_Processing3 = "Activity_Status_Processing3";
    public const string Activity_Status_Rejected = "Activity_Status_Rejected";
    public const string Activity_Status_Imported = "Activity_Status_Imported";

    public const string ModuleZoneSelection_Ready = "ModuleZoneSelection_Ready";
    public const string ModuleZoneSelection_Suspended = "ModuleZoneSelection_Suspended";
    public const string ModuleDocReview = "ModuleDocReview";
    public const string ModuleValidation = "ModuleValidation";

    public const string Process = "Process";
    public const string Download = "Download";

    public const string UserSettings_Title = "UserSettings_Title";
    public const string Columns_Title = "Columns_Title";
    public const string Button_Apply = "Button_Apply";
    public const string Button_Reset = "Button_Reset";

    public const string Filter_Contains = "Filter_Contains";
    public const string Filter_StartsWith = "Filter_StartsWith";
    public const string Filter_EndsWith = "Filter_EndsWith";
    public const string Filter_From = "Filter_From";
    public const string Filter_Until = "Filter_Until";
    public const string Filter_And = "Filter_And";
    public const string Filter_Or = "Filter_Or";
    public const string Filter_All = "Filter_All";

    public const string Confirm_Download_Title = "Confirm_Download_Title";
    public const string Confirm_Download = "Confirm_Download";

    public const string Error_Download = "Error_Download";
    public const string Error_Refresh = "Error_Refresh";

    public const string Confirm_LargeDownload_Title = "Confirm_LargeDownload_Title";
    public const string Confirm_LargeDownload_Message = "Confirm_LargeDownload_Message";

    public const string Message_Spinner_Download_CreateParts = "Message_Spinner_Download_CreateParts";
    public const string Message_Spinner_Download_DownloadParts = "Message_Spinner_Download_DownloadParts";

    // import 
    public const string ImportBatch = "ImportBatch";
    public const string Back = "Back";
    public const string Project = "Project";
    public const string Account = "Account";
    public const string Workflow = "Workflow";
    public const string SelectProject = "SelectProject";
    public const string SelectAccount = "SelectAccount";
    public const string SelectWorkflow = "SelectWorkflow";
    public const string NoProjectsAvailable = "NoProjectAvailable";
    public const string NoAccountsAvailable = "NoAccountsAvailable";
    public const string NoWorkflowsAvailable = "NoWorkflowsAvailable";
    public const string AddFiles = "AddFiles";
    public const string AddFolder = "AddFolder";
    public const string FileName = "FileName";
    public const string FileSize = "FileSize";
    public const string FileState = "FileState";
    public const string FileInProgress = "FileInProgress";
    public const string BatchDescription = "BatchDescription";
    public const string Error_NoProcess = "Error_NoProcess";
    public const string Error_NoFiles = "Error_NoFiles";
    public const string Error_TooManyFiles = "Error_TooManyFiles";
    public const string Error_NoDescription = "Error_NoDescription";
    public const string Error_UploadRetry = "Error_UploadRetry";
    public const string Error_Upload = "Error_Upload";
    public const string Error_NoWorkflow = "Error_NoWorkflow";
    public const string Error_EmptyFiles = "Error_EmptyFiles";
    public const string Message_Uploaded = "Message_Uploaded";
    public const string Message_Uploaded_Title = "Message_Uploaded_Title";
    public const string Message_Empty_Files = "Message_Empty_Files";
    public const string State_Waiting = "State_Waiting";
    public const string Error_Cancelled = "Error_Cancelled";
    public const string Message_Spinner_Files = "Message_Spinner_Files";
    public const string Message_Spinner_Start = "Message_Spinner_Start";
    public const string Message_Spinner_Commit = "Message_Spinner_Commit";
    public const string Message_Spinner_Cancelling = "Message_Spinner_Cancelling";
    public const string Message_Spinner_Files_Retry = "Message_Spinner_Files_Retry";
    public const string Message_Spinner_Downloading = "Message_Spinner_Downloading";
    public const string Message_Spinner_Download_Complete = "Message_Spinner_Files_Retry";
    public const string Error_InvalidCharactersInFileName = "Error_InvalidCharactersInFileName";
    public const string Error_BatchCreationFailed = "Error_BatchCreationFailed";

    public const string Error_DocumentMissing = "Error_DocumentMissing";

    public const string Error_InvalidFields = "Error_InvalidFields";

    public const string Error_UnhandledValidationRuleType = "Error_UnhandledValidationRuleType";

    public const string Error_InvalidComboboxValue = "Error_InvalidComboboxValue";

    public const string NotFound_Title = "NotFound_Title";
    public const string NotFound_Message = "NotFound_Message";
    public const string Authorizing_Title = "Authorizing_Title";
    public const string Authorizing_Message = "Authorizing_Message";

    // home
    public const string Greeting = "Greeting";
    public const string WhatsNew = "WhatsNew";

    // header
    public const string ToggleNavigation_Label = "ToggleNavigation_Label";
}
