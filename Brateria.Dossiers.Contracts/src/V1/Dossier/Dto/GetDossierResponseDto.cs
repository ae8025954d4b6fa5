namespace Brateria.Dossiers.Contracts.V1.Dossier.Dto;

/// <summary>
/// A found dossier; no body means none was found.
/// </summary>
public class GetDossierResponseDto
{
    public int? Id { get; set; }
}
