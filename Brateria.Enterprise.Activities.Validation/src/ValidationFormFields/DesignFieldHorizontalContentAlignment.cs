namespace Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields
{
/// <summary>
/// Horizontal content alignment
/// </summary>
public enum DesignFieldHorizontalContentAlignment
{
	/// <summary>
	/// Left alignment
	/// </summary>
	Left = 0,
	/// <summary>
	/// Center alignment
	/// </summary>
	Center = 1,
	/// <summary>
	/// Right alignment
	/// </summary>
	Right = 2
}
}
