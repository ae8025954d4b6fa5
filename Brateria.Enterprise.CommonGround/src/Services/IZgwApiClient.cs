/*
 * Groups the Catalogi, Zaken and Documenten clients behind one entry point.
 */
namespace Brateria.Enterprise.CommonGround.Services;

public interface IZgwApiClient
{
    ICatalogiApiClient Catalogi { get; }
    IZakenApiClient Zaken { get; }
    IDocumentenApiClient Documenten { get; }
}
