namespace Brateria.Dossiers.Contracts.V1.Document.Enums;

/// <summary>
/// An action a user took on a document during validation, reported with a state update.
/// </summary>
public enum DocumentActivityType
{
    ClearAllFields = 0
}
