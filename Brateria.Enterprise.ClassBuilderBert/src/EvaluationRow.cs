namespace Brateria.Enterprise.ClassBuilderBert;

/// <summary>
/// One labelled text of a BuilderWorkspace.Evaluate run: its path under the labelled folder, the
/// expected label (its folder name), the suggested label (top prediction), its confidence in
/// percent and whether the model accepted it (was confident).
/// </summary>
public sealed record EvaluationRow(
    string File,
    string Expected,
    string Suggested,
    double Confidence,
    bool Accepted);
