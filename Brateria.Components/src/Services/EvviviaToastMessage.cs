using Brateria.Components.Styles;

namespace Brateria.Components.Services;

/// <summary>
/// One toast: its status, title, optional body, and how long it stays without a reader's attention
/// (null: until dismissed).
/// </summary>
public sealed record EvviviaToastMessage(
    EvviviaStatus Status,
    string Title,
    string? Body = null,
    TimeSpan? AutoDismissAfter = null)
{
    public Guid Id { get; init; } = Guid.NewGuid();
}
