/*
 * Holds optional download query values, each bound by its attribute to a named query parameter.
 */
namespace Brateria.Zgw;

public sealed class DocumentDownloadQuery
{
    [ZgwQuery("versie", false)]
    public long? Versie { get; set; }

    [ZgwQuery("registratieOp", false)]
    public DateTimeOffset? RegistratieOp { get; set; }
}
