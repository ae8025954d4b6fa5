using System.ComponentModel;

namespace Brateria.Enterprise.Scripting
{
	/// <summary>
	/// The kinds of script in a project's scripting solution; <see cref="ScriptTypeRegistry"/> gives
	/// each its folder, template and base class.
	/// </summary>
	public enum ScriptTypes
	{
		[Description("Flow condition")]
		FlowConditionScript,
		[Description("Activity condition")]
		ActivityConditionScript,
		[Description("File import")]
		FileImportScript,
		[Description("Conversion")]
		ConversionScript,
		[Description("Selection list classification")]
		SelectionListClassificationScript,
		[Description("Classification")]
		ClassificationScript,
		[Description("Global functions")]
		GlobalScript,
		[Description("Rule pattern")]
		RulePatternScript,
		[Description("Other")]
		OtherScript,
		[Description("Activity")]
		ActivityScript,
		[Description("Extraction")]
		ExtractionScript,
		[Description("Validation")]
		ValidationScript,
		[Description("Locator")]
		LocatorScript,
		[Description("Field formatter")]
		FieldFormatterScript,
		[Description("Validation rule")]
		ValidationRuleScript
	}
}
