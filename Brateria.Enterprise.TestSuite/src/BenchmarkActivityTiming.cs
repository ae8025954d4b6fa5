namespace Brateria.Enterprise.TestSuite;

/// <summary>Records activity execution time.</summary>
/// <param name="Variant">Implementation variant.</param>
/// <param name="Scenario">Scenario being replayed.</param>
/// <param name="Seed">Deterministic seed.</param>
/// <param name="Cycle">Zero-based cycle.</param>
/// <param name="Set">Cycle set.</param>
/// <param name="Timing">Workflow timing.</param>
public sealed record BenchmarkActivityTiming(string Variant, string Scenario, int Seed, int Cycle, string Set, Core.BaseConnectors.WorkflowTestActivityTiming Timing);
