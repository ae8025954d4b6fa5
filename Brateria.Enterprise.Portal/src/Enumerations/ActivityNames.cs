namespace Brateria.Enterprise.Portal
{
    /// <summary>
    /// Step names the portal itself writes into a process's steps (UploadBatchService logs the first
    /// step of an uploaded batch as "Upload").
    /// </summary>
    public enum ActivityNames
    {
        Upload
    }
}
