/*
 * Two kinds of combobox content: Script and ValdationRule.
 */
namespace Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;

public enum ComboboxContentTypes
{
	Script,

	ValdationRule
}
