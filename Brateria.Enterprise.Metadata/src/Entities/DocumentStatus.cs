namespace Brateria.Enterprise.Metadata.Entities;

/// <summary>
/// Stored as integers, and negative values mark failures. The claim query selects 0 and sets 1.
/// </summary>
public enum DocumentStatus
{
    Error = -1,
    NotStarted = 0,
    InProgress = 1,
    Processed = 2,
    MetadataCleaned = 3,
    MetadataCleanError = -2,
}
