/*
 * Error models: ZgwError holds an error's kind, text fields, per-field errors and raw JSON
 * details, and the records describe field errors and diagnostics.
 */
using System.Text.Json.Nodes;

namespace Brateria.Zgw;

public sealed class ZgwError
{
    /// <summary>
    /// Kind starts as "Api", and Fields starts as an empty array, so it is not null unless set to
    /// null.
    /// </summary>
    public string Kind { get; init; } = "Api";
    public string? Type { get; init; }
    public string? Code { get; init; }
    public string? Title { get; init; }
    public string? Detail { get; init; }
    public string? Instance { get; init; }
    public IReadOnlyList<ZgwFieldError> Fields { get; init; } = Array.Empty<ZgwFieldError>();
    public JsonNode? Details { get; init; }
}

public sealed record ZgwFieldError(string Name, string? Code, string? Reason);

public sealed record ZgwDiagnostic(string Api, string Operation, int? StatusCode, string ErrorKind, string? CorrelationId);
