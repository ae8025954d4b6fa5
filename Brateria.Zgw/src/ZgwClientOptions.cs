/*
 * Holds one optional ZgwApiOptions for each of five APIs, plus an optional callback that receives
 * ZgwDiagnostic records.
 */
namespace Brateria.Zgw;

public sealed class ZgwClientOptions
{
    public ZgwApiOptions? Zaken { get; init; }
    public ZgwApiOptions? Documenten { get; init; }
    public ZgwApiOptions? Catalogi { get; init; }
    public ZgwApiOptions? Objecten { get; init; }
    public ZgwApiOptions? Objecttypen { get; init; }

    public Action<ZgwDiagnostic>? Diagnostic { get; init; }
}
