/*
 * Validation rule function kinds with fixed numeric values 0, 1 and 2, each labelled by a
 * Description attribute.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace Brateria.Enterprise.Activities.Validation.Settings.ValidationRules
{
/// <summary>
/// List of discoverable field functions
/// </summary>
public enum ValidationRuleFunctionTypes
{
	[Description("VAT number")]
	Vat = 0,
	[Description("Social security number")]
	Ssn = 1,
	[Description("IBAN number")]
	Iban = 2,
}
}
