namespace Brateria.Enterprise.Activities.Validation.Settings
{
/// <summary>
/// Types of design fields
/// </summary>
public enum DesignFieldTypes
{
	/// <summary>
	/// Textbox
	/// </summary>
	Textbox = 0,
	/// <summary>
	/// Checkbox
	/// </summary>
	Checkbox = 1,
	/// <summary>
	/// Combobox
	/// </summary>
	Combobox = 2
}
}
