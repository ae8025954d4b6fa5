/*
 * Pairs one locator result with an optional golden row and exposes their fields as flat read-only
 * properties, so actual, suggested and expected values can be shown side by side. Expected values
 * come from the golden row and become null without it.
 */
namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels;

public sealed class SelectionListDesignerResult
{
    /// <summary>
    /// Required at initialization, since every pass-through property below reads from it.
    /// </summary>
    public required Brateria.Enterprise.Activities.Extraction.Settings.Locators.SelectionListLocatorResult Actual { get; init; }

    public Brateria.Enterprise.Activities.Extraction.Settings.Locators.SelectionList.SelectionListGoldenRow? Golden { get; init; }

    public string FileName => Actual.FileName;

    public string? ExpectedProcessKey => Golden?.ExpectedProcessKey;

    public string? ActualProcessKey => Actual.ProcessKey;

    public string? SuggestedProcessKey => Actual.SuggestedProcessKey;

    public string? SuggestedProcessKey2 => Actual.SuggestedProcessKey2;

    public string? SuggestedProcessKey3 => Actual.SuggestedProcessKey3;

    public string? TopThreeValuationRaw => Actual.TopThreeValuationRaw;

    public string? SuggestedValuationRaw => Actual.SuggestedValuationRaw;

    /// <summary>
    /// Null when the suggested status is absent; otherwise the enum's name as text.
    /// </summary>
    public string? SuggestedValuationStatus => Actual.SuggestedValuationStatus?.ToString();

    public string? TopThreeValuationStatus => Actual.TopThreeValuationStatus.ToString();

    public string? ExpectedValuationRuleId => Golden?.ExpectedValuationRuleId;

    public string? ActualValuationRuleId => Actual.ValuationRuleId;

    public string? ActualValuationRuleIds => Actual.ValuationRuleIds;

    public string? SubprocessNames => Actual.SubprocessNames;

    /// <summary>
    /// Joins the expected keys with "; ", so keys A and B become "A; B".
    /// </summary>
    public string? ExpectedSubprocessKeys => Golden is null ? null : string.Join("; ", Golden.ExpectedSubprocessKeys);

    public string SubprocessStatus => Actual.SubprocessStatus.ToString();

    public string? ValuationRaw => Actual.ValuationRaw;

    public string DecisionStatus => Actual.DecisionStatus.ToString();

    public string ValuationStatus => Actual.ValuationStatus.ToString();

    public double Confidence => Actual.Confidence;

    public double ScoreMargin => Actual.ScoreMargin;

    /// <summary>
    /// Builds a fresh evaluation row from both sides on every read and returns its ProcessCorrect;
    /// null means unscored, not wrong.
    /// </summary>
    public bool? IsCorrect => Golden is null ? null : new Brateria.Enterprise.Activities.Extraction.Settings.Locators.SelectionList.SelectionListEvaluationRow
    {
        Actual = Actual,
        Golden = Golden,
    }.ProcessCorrect;
}
