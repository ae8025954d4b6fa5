using System.ComponentModel;

namespace Brateria.Enterprise.Activities.Validation.Settings
{
	/// <summary>
	/// List of invalid validation actions to do
	/// </summary>
	public enum InvalidValidationActions
	{
		/// <summary>
		/// SendToValidationModule
		/// </summary>
		[Description("Send batch to validation module")]
		SendToValidationModule = 0,
		/// <summary>
		/// SendToError
		/// </summary>
		[Description("Send batch to error flow")]
		SendToError = 1
	}
}
