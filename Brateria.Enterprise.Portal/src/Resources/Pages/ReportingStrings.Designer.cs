namespace Brateria.Enterprise.Portal.Resources.Pages;

/// <summary>
/// Strongly-typed accessors for Reporting.resx.
/// </summary>
public static class ReportingStrings
{
    public const string GeneralTracing = "GeneralTracing";
    public const string CustomReports = "CustomReports";
    public const string Received = "Received";
    public const string Processed = "Processed";
    public const string ImportType = "ImportType";
    public const string ObjectId = "ObjectId";
    public const string ProcessId = "ProcessId";
    public const string Sender = "Sender";
    public const string Recipient = "Recipient";
    public const string Subject = "Subject";
    public const string FileFolderName = "FileFolderName";
    public const string FileName = "FileName";
    public const string RootFolder = "RootFolder";
    public const string ProcessState = "ProcessState";
    public const string Project = "Project";
    public const string Account = "Account";
    public const string Workflow = "Workflow";
    public const string Clear = "Clear";
    public const string Run = "Run";
    public const string Action = "Action";
    public const string Period = "Period";
    public const string Note = "Note";
    public const string Flow = "Flow";
    public const string SourceMailFolder = "SourceMailFolder";
    public const string LicUsage = "LicUsage";
    public const string AdvLicUsage = "AdvLicUsage";
    public const string ProcessStart = "ProcessStart";
    public const string ProcessEnd = "ProcessEnd";
    public const string Name = "Name";
    public const string DateReceived = "DateReceived";
    public const string InitProcessAction = "InitProcessAction";
    public const string ProcessCount = "ProcessCount";
    public const string From = "From";
    public const string To = "To";
    public const string SelectReport = "SelectReport";
    public const string Reports = "Reports";
    public const string NoReportsAvailable = "NoReportsAvailable";
    public const string ReportParameters = "ReportParameters";
    public const string ReportParameterRequired = "ReportParameterRequired";
    public const string Template = "Template";
    public const string DownloadExcel = "DownloadExcel";
    public const string DownloadPdf = "DownloadPdf";
    public const string Button_History = "Button_History";
    public const string Button_DownloadLog = "Button_DownloadLog";
    public const string Button_ReactivateDownload = "Button_ReactivateDownload";
    public const string Button_Search = "Button_Search";
    public const string Button_Close = "Button_Close";
    public const string Button_Cancel_ToolTip = "Button_Cancel_ToolTip";
    public const string Description = "Description";
    public const string Error_AccessDenied = "Error_AccessDenied";
    public const string Error_ProcessNotFound = "Error_ProcessNotFound";
    public const string Error_SearchDescription = "Error_SearchDescription";
    public const string Error_NoDownloadAvailable = "Error_NoDownloadAvailable";
    public const string Error_DownloadNoLongerAvailable = "Error_DownloadNoLongerAvailable";
    public const string Error_ReactivateDownload = "Error_ReactivateDownload";
    public const string Message_ProcessAvailableForDownload = "Message_ProcessAvailableForDownload";

    public const string ProcessHistory_Title = "ProcessHistory_Title";
    public const string ProcessHistory_Activity = "ProcessHistory_Activity";
    public const string ProcessHistory_Start = "ProcessHistory_Start";
    public const string ProcessHistory_End = "ProcessHistory_End";
    public const string ProcessHistory_User = "ProcessHistory_User";
    public const string ProcessHistory_State = "ProcessHistory_State";
    public const string ProcessHistory_Note = "ProcessHistory_Note";
}
