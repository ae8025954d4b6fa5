/*
 * Immutable record with value equality that groups a name, a scope and three numeric thresholds.
 */
namespace Brateria.Enterprise.TestSuite;


public sealed record AdaptiveAggressivenessPolicyParameters(
    string Name,
    AdaptiveAggressivenessSelectorScope Scope,
    int MinimumDecisiveObservations,
    int MinimumWinMargin,
    double WilsonZScore);
