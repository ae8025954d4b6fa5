namespace Brateria.Enterprise.Designer.Interfaces;

/// <summary>
/// A view model that attaches to events of longer-lived objects and detaches before it is replaced.
/// </summary>
public interface IUnsubscribeable
{
    void Subscribe();

    void Unsubscribe();
}
