using Brateria.Enterprise.Activities.Condition;
using Brateria.Enterprise.Activities.Condition.Settings;
using Brateria.Enterprise.Activities.Condition.Settings.ConditionTypes;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Settings;
using Xunit;
using Pattern = Brateria.Enterprise.Activities.Validation.Settings.ValidationRules.Pattern;

namespace Brateria.Enterprise.Tests;

public class ConditionTests
{
    /// <summary>A batch with a field City, routed "Local" when City is Utrecht or Delft, else by the "Other" route after it.</summary>
    private static (BaseDocumentProcess Batch, FlowConditionSettings Settings, FlowConditionRoute Local) Batch(string field, string value, bool withRule = true)
    {
        // Each call adds a new rule, with a new id, to the shared static collection under a lock.
        var rule = new ValidationRuleRegex { Id = Guid.NewGuid(), Patterns = { new Pattern { Enabled = true, SearchPattern = "Utrecht|Delft" } } };
        lock (ValidationRulesCollection.RegexValidationRules) ValidationRulesCollection.RegexValidationRules.Add(rule);
        var local = new FlowConditionRoute { Name = "Local" };
        local.UpdateFlowConditionType(FlowConditionTypes.ExtractionField);
        var condition = (FlowConditionTypeField)local.FlowConditionTypeObject;
        // The results hold "City" while the condition names "CITY", and the first test still
        // expects the Local route.
        condition.ExtractionFieldName = "CITY";
        condition.ValidationRule = withRule ? rule : null;
        var other = new FlowConditionRoute { Name = "Other" };
        // A route of type None follows Local and takes any batch that Local does not.
        other.UpdateFlowConditionType(FlowConditionTypes.None);
        var batch = new BaseDocumentProcess();
        batch.ExtractionResults.Results.Add(new ExtractionResult { ExtractionField = new ExtractionField { Name = field }, Value = value });
        return (batch, new FlowConditionSettings { Routes = { local, other } }, local);
    }

    /// <summary>
    /// Without a log list, the messages go to a throwaway list.
    /// </summary>
    private static Guid Route(BaseDocumentProcess batch, FlowConditionSettings settings, List<ProgressMessage> log = null) =>
        new Conditionhandler(new Log(log ?? new()), 1, CancellationToken.None).Execute(batch, settings, null);

    [Fact]
    public void ABatchTakesTheFirstRouteWhoseFieldConditionHolds()
    {
        var (batch, settings, local) = Batch("City", "Delft");

        Assert.Equal(local.Id, Route(batch, settings));
    }

    [Fact]
    public void AFieldRouteThatDoesNotHoldPassesToTheNextRoute()
    {
        var other = Batch("City", "Parijs");
        var noRule = Batch("City", "Delft", withRule: false);
        var log = new List<ProgressMessage>();
        // With only a "Town" field, CITY is missing. The run logs that and falls through to Other.
        var missing = Batch("Town", "Delft");

        Assert.Equal(other.Settings.Routes[1].Id, Route(other.Batch, other.Settings));
        Assert.Equal(noRule.Settings.Routes[1].Id, Route(noRule.Batch, noRule.Settings));
        Assert.Equal(missing.Settings.Routes[1].Id, Route(missing.Batch, missing.Settings, log));
        Assert.Contains(log, m => m.Text.Contains("CITY does not exist"));
    }

    [Fact]
    public void NoRouteIsChosenWhenNoneHolds()
    {
        var (batch, settings, _) = Batch("City", "Parijs");
        // Without the fallback route, a failing field condition leaves Guid.Empty.
        settings.Routes.RemoveAt(1);

        Assert.Equal(Guid.Empty, Route(batch, settings));
    }

    private sealed class Log(List<ProgressMessage> messages) : IProgress<ProgressMessage>
    {
        public void Report(ProgressMessage message) => messages.Add(message);
    }
}
