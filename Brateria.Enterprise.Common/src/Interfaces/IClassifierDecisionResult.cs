namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// A classifier result with the confidence in percent.
/// </summary>
public interface IClassifierDecisionResult : IClassLocatorResult
{
    double ConfidencePercent { get; set; }
}
