namespace Brateria.Enterprise.Activities.Validation.Settings
{
/// <summary>
/// Types of score scales to display in Selection List on validation module
/// </summary>
public enum SelectionListScoreScale
{
	/// <summary>
	/// Show model score - values 0 - 10
	/// </summary>
	ModelScore = 0,
	/// <summary>
	/// Show percentage - values 0-100
	/// </summary>
	Percentage = 1
}
}
