namespace Brateria.Components.UiProviders;

/// <summary>
/// A component that draws one control from its model. <c>DynamicComponent</c> sets
/// <see cref="Model"/> by name.
/// </summary>
public interface IEvviviaAdapter<TModel>
{
    TModel Model { get; set; }
}
