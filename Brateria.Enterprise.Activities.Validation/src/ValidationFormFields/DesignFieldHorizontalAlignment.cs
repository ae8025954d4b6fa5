namespace Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields
{
	/// <summary>
	/// Horizontal alignments
	/// </summary>
	public enum DesignFieldHorizontalAlignment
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
		Right = 2,
		/// <summary>
		/// Stretch alignment
		/// </summary>
		Stretch = 3
	}
}
