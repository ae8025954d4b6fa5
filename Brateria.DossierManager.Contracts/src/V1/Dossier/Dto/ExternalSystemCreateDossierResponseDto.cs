/*
 * Response carrying the created dossier's id, which is nullable.
 */
namespace Brateria.DossierManager.Contracts.V1.Dossier.Dto;

public class ExternalSystemCreateDossierResponseDto
{
    public int? DossierId { get; set; }
}
