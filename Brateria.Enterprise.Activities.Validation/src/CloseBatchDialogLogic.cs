namespace Brateria.Enterprise.Activities.Validation.Settings
{
	/// <summary>
	/// List of close batch dialog logic types
	/// </summary>
	public enum CloseBatchDialogLogic
	{
		/// <summary>
		/// No Button
		/// </summary>
		FocusNo,
		/// <summary>
		/// Yes button
		/// </summary>
		FocusYes,
		/// <summary>
		/// No dialog
		/// </summary>
		NoDialog
	}
}
