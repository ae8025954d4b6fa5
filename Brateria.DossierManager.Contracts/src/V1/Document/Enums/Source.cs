namespace Brateria.DossierManager.Contracts.V1.Document.Enums;

/// <summary>
/// How a child document came into the dossier.
/// </summary>
public enum Source
{
    Unpacked = 0,
    Packed = 1,
    Extracted = 2
}
