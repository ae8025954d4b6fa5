namespace Brateria.Components.UiProviders;

/// <summary>
/// Names the adapter components that draw the Evvivia controls. The controls hold the logic and
/// hand a model to the adapter through <c>DynamicComponent</c>; a design system replaces the look by
/// supplying its own provider.
/// </summary>
public interface IEvviviaUiProvider
{
    /// <summary>Takes an <c>EvviviaButtonModel</c>.</summary>
    Type ButtonAdapter { get; }

    /// <summary>Takes an <c>EvviviaCheckboxModel</c>.</summary>
    Type CheckboxAdapter { get; }

    /// <summary>Takes an <c>EvviviaDatePickerModel</c>.</summary>
    Type DatePickerAdapter { get; }

    /// <summary>Takes an <c>EvviviaTemporalInputModel</c>.</summary>
    Type DateTimePickerAdapter { get; }

    /// <summary>Takes an <c>EvviviaTextInputModel</c>.</summary>
    Type TextInputAdapter { get; }

    /// <summary>Takes an <c>EvviviaTemporalInputModel</c>.</summary>
    Type TimePickerAdapter { get; }
}
