namespace Brateria.Components.Services;

/// <summary>
/// The queue of toasts an <c>EvviviaToastHost</c> shows.
/// </summary>
public interface IEvviviaToastService
{
    /// <summary>The toasts currently shown, oldest first.</summary>
    IReadOnlyList<EvviviaToastMessage> Messages { get; }

    /// <summary>Raised whenever a toast is added or removed, possibly off the render thread.</summary>
    event Action? Changed;

    /// <summary>Removes the toast with this id.</summary>
    void Dismiss(Guid id);
}
