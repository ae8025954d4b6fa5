namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// A rule profile as the rule screens hold it.
/// </summary>
public interface IRuleSettings
{
}
