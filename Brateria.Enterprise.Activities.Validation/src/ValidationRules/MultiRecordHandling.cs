/*
 * Choices for when several records match: require manual validation or take the first.
 */
using System.ComponentModel;

namespace Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;

public enum MultiRecordHandling
{
	[Description("Require manual validation")]
	RequireValidation = 0,
	[Description("Use first matching record")]
	TakeFirst = 1,
}
