namespace Brateria.Enterprise.Common.Structures
{
    /// <summary>
    /// Kind of a ProgressMessage, and (in LoggingSettings.ProgressType, stored as its number) the
    /// level of the service log. The receivers tell apart only the first seven numbers: the core
    /// log writes Normal, Obsolete (the detail lines, written only when the log level is Obsolete),
    /// Block and Error; the designer also shows Warning; the console programs print Message. Every
    /// other name is another name for one of them, grouped under it below; ToString of a shared
    /// number may give any of its names. As log levels, Detailed is Normal and Advanced (Logging)
    /// is Obsolete.
    /// </summary>
    public enum ProgressTypes
    {
        Normal = 0,
        Obsolete = 1,
        Block = 2,
        Error = 3,
        Object = 4,
        Warning = 5,
        Message = 6,

        Information = Normal,
        Info = Normal,
        NORMAL = Normal,
        Nominal = Normal,
        Standard = Normal,
        Detailed = Normal,
        All = Normal,
        data = Normal,
        Data = Normal,
        Log = Normal,
        ToLog = Normal,
        User = Normal,
        Success = Normal,
        Status = Normal,
        StatusUpdate = Normal,
        StatusBar = Normal,
        Progress = Normal,
        Busy = Normal,
        Activity = Normal,
        Document = Normal,
        Hierarchial = Normal,
        ProcessActivity = Normal,
        ProcessIteration = Normal,
        FileChanged = Normal,
        Printout = Normal,
        DOCUMENTPROC_PROCESS = Normal,
        Init = Normal,
        Initialize = Normal,
        Execution = Normal,
        Starting = Normal,
        StepProcess = Normal,
        StepProgress = Normal,
        LogDetails = Normal,
        LocatorExecution = Normal,
        ExecutingLocators = Normal,
        ExecuteLocator = Normal,
        Subprocess = Normal,
        SOAPResponse = Normal,

        Advanced = Obsolete,
        Logging = Obsolete,
        Debug = Obsolete,
        DebugInformation = Obsolete,
        DebugInfo = Obsolete,
        DebugVerbose = Obsolete,
        Verbose = Obsolete,
        Detail = Obsolete,
        MailHeader = Obsolete,
        innerData = Obsolete,
        Internal = Obsolete,
        IgnoredError = Obsolete,
        Diagnostic = Obsolete,
        Exception = Obsolete,

        Important = Block,
        WriteImmediately = Block,
        MessageBlock = Block,
        messageBox = Block,
        WaitHome = Block,
        Header = Block,

        error = Error,
        Fatal = Error,
        APIError = Error,

        Item = Object,

        Msg = Message,
        Meesage = Message
    }
}
