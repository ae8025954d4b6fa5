/*
 * Wraps the request for creating a dossier for an external-system user.
 */
using Brateria.DossierManager.Contracts.V1.Dossier.Dto;

namespace Brateria.DossierManager.Contracts.V1.Dossier.Command;

public class ExternalSystemCreateDossierCommand
{
    public ExternalSystemCreateDossierRequestDto Dossier { get; set; }
}
