namespace Brateria.Enterprise.Common.Constants;

/// <summary>
/// Fixed values of the workflow runner.
/// </summary>
public static class ActivityConstants
{
}
