using System.Collections.Generic;
using System.Linq;

namespace Brateria.Enterprise.Activities.Validation.Settings.ValidationRules
{
/// <summary>
/// Types of list source for list lookup type
/// </summary>
public enum ValidationRuleListTypes
{
	/// <summary>
	/// Fixed text list
	/// </summary>
	Fixed,
	/// <summary>
	/// Dictionary
	/// </summary>
	Dictionary,
	/// <summary>
	/// Field from extraction
	/// </summary>
	ExtractionField
}
}
