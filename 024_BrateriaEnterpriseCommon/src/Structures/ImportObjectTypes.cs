namespace Brateria.Enterprise.Common.Structures
{
    /// <summary>
    /// Kind of object an import created. The connectors name the same kind in several ways; every
    /// name after the first of its number is another name for that number (MSGraph, Email and Mail
    /// are mail read from a mail server, like Ews). Process.TypeString groups only File to PstObject
    /// and throws for the others.
    /// </summary>
    public enum ImportObjectTypes
    {
        Unknown = -1,
        File = 0,
        Folder = 1,
        Ews = 2,
        Pst = 3,
        FileMsg = 4,
        FileGroup = 5,
        FileGroupXml = 6,
        FileGroupScript = 7,
        FileGroupApi = 8,
        PstObject = 9,
        Ftp = 10,
        Imap = 11,
        Gz = 12,
        Batch = 13,
        Attachment = 14,
        StufMessage = 15,
        DatabaseRecord = 16,
        BatchReImport = 17,
        Audit = 18,

        FileOnLocalServer = File,
        FileSystem = File,
        Url = File,
        TestFile = File,
        Watched = File,
        FileinFolder = Folder,
        Mail = Ews,
        Email = Ews,
        MailMessage = Ews,
        MSGraph = Ews,
        ExchangeOnlineEmail = Ews,
        DynamicsEmail = Ews,
        EmailProcessor = Ews,
        DocumentMessage = Ews,
        PseudoMail = Ews,
        MessageID = Ews,
        PST = Pst,
        MessageContainerID = Pst,
        MsgFile = FileMsg,
        EML = FileMsg,
        OutlookMsg = FileMsg,
        MailFileAttachment = FileMsg,
        LogicalSet = FileGroup,
        FromFolderFs = FileGroup,
        SCFileImportBatch = FileGroupScript,
        Api = FileGroupApi,
        API = FileGroupApi,
        WebservicePost = FileGroupApi,
        WebserviceCall = FileGroupApi,
        Other = PstObject,
        OutlookFolder = PstObject,
        MailMessageAggregation = PstObject,
        FtpFile = Ftp,
        FromFolderFtp = Ftp,
        FileInContainer = Gz,
        PaperBatch = Batch,
        ElectronicBatch = Batch,
        DigitalBatch = Batch,
        MailAttachment = Attachment,
        ImportObject = BatchReImport
    }
}
