namespace Brateria.Dossiers.Contracts.V1.Document.Enums;

/// <summary>
/// The action of the caller that sends a metadata update.
/// </summary>
public enum ActionType
{
    Create = 0,
    Download = 1
}
