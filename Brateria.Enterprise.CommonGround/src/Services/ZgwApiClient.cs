namespace Brateria.Enterprise.CommonGround.Services;

/// <summary>
/// The three API clients of one configuration, as AddZgwApiClients registers them.
/// </summary>
public class ZgwApiClient : IZgwApiClient
{
    public ZgwApiClient(ICatalogiApiClient catalogi, IZakenApiClient zaken, IDocumentenApiClient documenten)
    {
        Catalogi = catalogi;
        Zaken = zaken;
        Documenten = documenten;
    }

    public ICatalogiApiClient Catalogi { get; }
    public IZakenApiClient Zaken { get; }
    public IDocumentenApiClient Documenten { get; }
}
