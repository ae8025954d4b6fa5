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
		SendToError = 1,
		ContinueProcess = SendToValidationModule,
		Throw = SendToError,
		// The core's database synchronization stores the profiles whose invalid batches go to the validation module.
		GoTo_OnInvalidValidation = SendToValidationModule
	}
}
