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
	// Other names the callers use (004, 008, 014, 018): one profile for every document, or
	// a profile that maps document types to single profiles.
	Doc = Single,
	Document = Single,
	DocumentType = Single,
	SingleProfile = Single,
	Global = Single,
	PageCounter = Single,
	Multiple = Multi,
	Mapped = Multi,
	ProfileMapping = Multi,
}
}
