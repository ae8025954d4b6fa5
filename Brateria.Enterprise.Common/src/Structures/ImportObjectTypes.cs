namespace Brateria.Enterprise.Common.Structures
{
    /// <summary>
    /// Kind of object an import created (mail read from a mail server, by EWS or Microsoft Graph, is
    /// Ews). Process.TypeString groups only File to PstObject and throws for the others.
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
        Audit = 18
    }
}
