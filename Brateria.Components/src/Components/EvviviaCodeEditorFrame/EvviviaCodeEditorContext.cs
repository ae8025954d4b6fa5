namespace Brateria.Components.Components.EvviviaCodeEditorFrame;

/// <summary>
/// Everything a session-type child — the Monaco <c>EvviviaCodeEditor</c> here, a
/// different one in a later version — needs about its own field state.
///
/// A record, not a mutable class: these three strings and two flags describe a
/// snapshot, and an editor that wants the next snapshot is given a new
/// instance rather than mutating the one it was handed.
///
/// Every member is derived. None of them is something the child is asked to
/// provide; it is all computed from <c>EvviviaField</c> and, failing that, the
/// control's own <c>Id</c>.
/// </summary>
public sealed record EvviviaCodeEditorContext(
    string ControlId,
    string? LabelledBy,
    string? DescribedBy,
    bool IsInvalid,
    bool IsRequired)
{
    /// <summary>
    /// <c>"true"</c> when the enclosing field is invalid, otherwise <c>null</c>.
    ///
    /// A session child wraps a third-party editor rather than rendering a Razor
    /// input, so it cannot set <c>aria-invalid</c> as a literal attribute.
    /// </summary>
    public string? AriaInvalid => IsInvalid ? "true" : null;

    /// <summary>
    /// <c>"true"</c> when the enclosing field is required, otherwise
    /// <c>null</c>. See <see cref="AriaInvalid"/>.
    /// </summary>
    public string? AriaRequired => IsRequired ? "true" : null;
}
