using System.Text.Json.Serialization;

namespace Brateria.Components.Interop;

/// <summary>
/// Wire shape for the JS-side input-validity payload
/// returned by <see cref="EvviviaFormsInterop.ReadValidityAsync"/>.
/// </summary>
/// <param name="Value">
/// The current control value as a string.
/// </param>
/// <param name="BadInput">
/// <c>true</c> when the input's <c>validity.badInput</c> flag is
/// set, i.e. the browser could not convert the user's entry into
/// a value.
/// </param>
public sealed record EvviviaInputValidity(
    [property: JsonPropertyName("value")] string Value,
    [property: JsonPropertyName("badInput")] bool BadInput);
