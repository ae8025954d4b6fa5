using Brateria.Zgw.Models.Zaken;

namespace Brateria.Zgw;

/// <summary>Everything that belongs to a case, gathered in one object. Not a ZGW object.</summary>
public sealed class ZaakDossier
{
    /// <summary>
    /// Required so a dossier always has its case; the lists below start empty and are filled by
    /// whoever assembles it.
    /// </summary>
    public required ZaakExpanded Zaak { get; init; }
    public List<ZaakEigenschapExpanded> Eigenschappen { get; } = new();
    public List<ZaakInformatieObjectExpanded> Documenten { get; } = new();
    public List<RolExpanded> Rollen { get; } = new();
    public List<StatusExpanded> Statussen { get; } = new();
    public List<ResultaatExpanded> Resultaten { get; } = new();
    public List<ZaakObjectExpanded> Objecten { get; } = new();
}
