namespace Brateria.Components.Models;

/// <summary>
/// One entry of an <c>EvviviaBreadcrumb</c>: its text and, unless it is plain text, its link.
/// </summary>
/// <param name="Label">The visible text.</param>
/// <param name="Href">The link target; blank renders the crumb as plain text.</param>
public sealed record EvviviaCrumb(string Label, string? Href = null);
