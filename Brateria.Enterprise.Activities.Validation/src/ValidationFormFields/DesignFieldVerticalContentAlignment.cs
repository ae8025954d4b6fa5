namespace Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields
{
/// <summary>
/// Vertical content alignment
/// </summary>
public enum DesignFieldVerticalContentAlignment
{
	/// <summary>
	/// Center alignment
	/// </summary>
	Center = 0,
	/// <summary>
	/// Top alignment
	/// </summary>
	Top = 1,
	/// <summary>
	/// Bottom alignment
	/// </summary>
	Bottom = 2
}
}
