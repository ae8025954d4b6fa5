namespace Brateria.Dossiers.Contracts.V1.Document.Enums;

/// <summary>
/// State of a document in the dossier. Integrators store it as a number (OldState), so the values
/// stay fixed.
/// </summary>
public enum DocumentState
{
    Normal = 0,
    DownloadStarted = 1,
    DownloadCompleted = 2,
    Processing = 3,
    WaitingOnValidation = 4,
    OutboxWatcherBlocked = 5,
    ManualValidationReady = 6,
    ExportCompleted = 7,
    Anonymized = 8,
    Removed = 9
}
