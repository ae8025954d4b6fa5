namespace Brateria.Zgw;

/// <summary>Client for the Catalogi API: the catalogues and the types (case, status, role, result,
/// document and property types) that cases and documents refer to.</summary>
public sealed class CatalogiClient : ZgwApiClient
{
    /// <summary>
    /// Internal so only ZgwClient builds it, on the transport it owns.
    /// </summary>
    internal CatalogiClient(ZgwTransport transport) : base(transport) { }
}
