/*
 * Points each adapter slot of IEvviviaUiProvider at a native-HTML adapter component. Controls that
 * get this provider through AddEvviviaUi render with those components.
 */
using Brateria.Components.Components.EvviviaButton.Adapters;
using Brateria.Components.Components.EvviviaCheckbox.Adapters;
using Brateria.Components.Components.EvviviaDatePicker.Adapters;
using Brateria.Components.Components.EvviviaTemporal.Adapters;
using Brateria.Components.Components.EvviviaTextInput.Adapters;

namespace Brateria.Components.UiProviders;

/// <summary>
/// The reference provider: native HTML controls styled by the library's own CSS.
/// </summary>
public class HtmlUiProvider : IEvviviaUiProvider
{
    public Type ButtonAdapter => typeof(HtmlButtonAdapter);
    public Type CheckboxAdapter => typeof(HtmlCheckboxAdapter);
    public Type DatePickerAdapter => typeof(HtmlDatePickerAdapter);
    /// <summary>
    /// The date-time and time slots share one adapter type, which takes an
    /// EvviviaTemporalInputModel for both.
    /// </summary>
    public Type DateTimePickerAdapter => typeof(HtmlTemporalInputAdapter);
    public Type TextInputAdapter => typeof(HtmlTextInputAdapter);
    public Type TimePickerAdapter => typeof(HtmlTemporalInputAdapter);
}
