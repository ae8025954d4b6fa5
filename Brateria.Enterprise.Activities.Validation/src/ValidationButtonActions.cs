namespace Brateria.Enterprise.Activities.Validation.Settings
{
/// <summary>
/// List of validation buttons actions
/// </summary>
public enum ValidationButtonActions
{
	/// <summary>
	/// Execute script
	/// </summary>
	Script
}
}
