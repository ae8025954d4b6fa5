using System.ComponentModel;

namespace Brateria.Enterprise.Activities.Validation.Settings
{
/// <summary>
/// List of types of validation profiles
/// </summary>
public enum ValidationProfileTypes
{
	/// <summary>
	/// single record validation
	/// </summary>
	[Description("Single document type validation")]
	Single = 0,
	/// <summary>
	/// multiple document types validation
	/// </summary>
	[Description("Multiple document type validation")]
	Multi = 1,
}
}
