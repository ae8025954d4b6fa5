/*
 * Decides which catalog valuation rules apply to a selection-list decision and checks a submitted
 * decision against them. Evaluate resolves the process and subtype, checks actor applicability,
 * builds the scope and signal-group questions the user must answer, and then narrows the enabled
 * rules by those answers to the highest priority. Validate checks the decision against the
 * validation profile. When another outcome is chosen it checks only that branch; otherwise it
 * reruns Evaluate and requires the chosen rule to be among its results. Evaluate reports problems
 * through the Error of its result, while Validate throws InvalidOperationException.
 */
using System.Text.RegularExpressions;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators.SelectionList;
using Brateria.Enterprise.SelectionListModel.CatalogMatching;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Inventory.Services;
namespace Brateria.Enterprise.Portal.Services.SelectionList;
/// <summary>Validation result is driven by the configured valuation rules.</summary>
public static class SelectionListDecisionRules
{
    /// <summary>
    /// Percentage scores get up to two decimals and a "%", so 87.5 gives "87.5%". Other scales show
    /// six significant digits after "Modelscore". Invariant culture keeps the dot as decimal
    /// separator.
    /// </summary>
    public static string ScoreLabel(SelectionListValidationCandidate candidate)
        => candidate.Score.HasValue
            ? candidate.ScoreScale == SelectionListScoreScale.Percentage
                ? candidate.Score.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "%"
                : "Modelscore " + candidate.Score.Value.ToString("G6", System.Globalization.CultureInfo.InvariantCulture)
            : "Geen score";

    public static SelectionListValuations Evaluate(SelectionListCatalog catalog, SelectionListDecision decision)
    {
        // SingleOrDefault throws rather than choosing when two processes share a key.
        var process = catalog.Processes.SingleOrDefault(p => p.ProcessKey == decision.ClassKey);
        if (process is null) return new([], [], "Kies een geldig type uit de catalogus.");

        var activeActors = catalog.ActiveActorIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var scopedActors = process.ActorIds.Concat(process.Applicability.IncludedActorIds).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Actor checks apply only when the catalog lists active actors. The process is rejected if
        // any excluded actor is active, or if it has scoped actors and none of them is active; an
        // empty scope fits every organisation.
        if (activeActors.Count > 0 &&
            (process.Applicability.ExcludedActorIds.Any(activeActors.Contains) ||
            (scopedActors.Count > 0 && !scopedActors.Overlaps(activeActors))))
            return new([], [], "Dit type is niet van toepassing op de geconfigureerde organisatie.");

        var subtype = process.Subprocesses.SingleOrDefault(s => s.SubprocessKey == decision.SubclassKey);
        // A process with subprocesses needs a matching subtype, and a process without them must
        // get an empty subclass key.
        if ((process.Subprocesses.Count > 0 && subtype is null) ||
            (process.Subprocesses.Count == 0 && !string.IsNullOrEmpty(decision.SubclassKey)))
            return new([], [], "Kies een geldig subtype bij het geselecteerde type.");

        // With a subtype, only enabled rules whose ids the subtype lists remain; without one,
        // every enabled rule remains.
        var rules = process.ValuationRules
            .Where(r => r.Enabled && (subtype is null || subtype.ValuationRuleIds.Contains(r.RuleId, StringComparer.Ordinal))).ToList();
        var questions = new List<SelectionListCondition>();

        // Because && binds tighter than ||, the actor clause asks the user to confirm scope only
        // when no active actors are configured but the process restricts actors.
        if (!string.IsNullOrEmpty(process.Applicability.EffectiveFrom) ||
            !string.IsNullOrEmpty(process.Applicability.EffectiveTo) ||
            activeActors.Count == 0 && (scopedActors.Count > 0 || process.Applicability.ExcludedActorIds.Count > 0))
            questions.Add(new("scope", $"Dit document valt binnen de toepasselijkheid: {process.Applicability.EffectiveFrom ?? "onbegrensd"} t/m {process.Applicability.EffectiveTo ?? "onbegrensd"}; organisatie(s): {string.Join(", ", scopedActors)}."));

        // Evidence comes from the process and from every subprocess, not only the selected
        // subtype.
        var signals = process.Enrichment.PositiveSignals.Concat(process.Enrichment.NegativeSignals)
            .Concat(process.Subprocesses.SelectMany(s => s.PositiveSignals.Concat(s.NegativeSignals))).ToList();
        // Each group named by a remaining rule becomes one question, deduplicated
        // case-insensitively and sorted ordinally. For example, "bsn" gets the key "group:BSN".
        foreach (var group in rules.SelectMany(r => r.Conditions.AllSignalGroups.Concat(r.Conditions.AnySignalGroups).Concat(r.Conditions.NoneSignalGroups)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(g => g, StringComparer.Ordinal))
        {
            var evidence = string.Join("; ", signals.Where(s => string.Equals(s.Group, group, StringComparison.OrdinalIgnoreCase)).Select(s => s.Value).Distinct());
            questions.Add(new("group:" + group.ToUpperInvariant(), string.IsNullOrEmpty(evidence) ? group : $"{group}: {evidence}"));
        }

        // Answer keys are compared exactly, so a key such as "group:bsn" counts as unknown. Every
        // question must have an answer before any rule is matched.
        if (decision.Conditions.Keys.Any(key => questions.All(q => q.Key != key)))
            return new([], questions, "De beoordeling bevat een onbekende voorwaarde.");
        if (questions.Any(q => !decision.Conditions.ContainsKey(q.Key)))
            return new([], questions, "Beoordeel de voorwaarden. Bij ontbrekende informatie kies je een andere uitkomst.");
        if (questions.Any(q => q.Key == "scope") && !decision.Conditions["scope"])
            return new([], questions, "Dit type is niet van toepassing op het document.");
        // By this point every group key has an answer, so the default of false only covers groups
        // that no question covers.
        bool HasGroup(string group) => decision.Conditions.GetValueOrDefault("group:" + group.ToUpperInvariant());
        // With All [A], Any [B, C] and None [D], answers A=true, C=true and D=false keep the rule.
        // An empty Any list never blocks a rule.
        rules = rules.Where(r =>
            r.Conditions.AllSignalGroups.All(HasGroup) &&
            (r.Conditions.AnySignalGroups.Count == 0 || r.Conditions.AnySignalGroups.Any(HasGroup)) &&
            r.Conditions.NoneSignalGroups.All(g => !HasGroup(g))).ToList();
        if (rules.Count == 0) return new([], questions, "Geen toepasselijke waardering. Kies een andere uitkomst.");

        var priority = rules.Max(r => r.Priority);
        // Ties on the top priority keep several rules, ordered by id so results are stable.
        rules = rules.Where(r => r.Priority == priority).OrderBy(r => r.RuleId, StringComparer.Ordinal).ToList();
        // A single rule with another action, or a Destroy rule lacking a period or a known
        // trigger, voids the whole result.
        if (rules.Any(r => r.Action is not ("Preserve" or "Destroy") ||
            (r.Action == "Destroy" && (string.IsNullOrWhiteSpace(r.Period) || !KnownTrigger(r)))))
            return new([], questions, "De catalogus bevat onvoldoende informatie voor de waardering. Kies een andere uitkomst.");
        return new(rules, questions);
    }

    /// <summary>
    /// A source-defined trigger counts only when its description differs from the rule's raw text,
    /// ignoring case and surrounding whitespace.
    /// </summary>
    static bool KnownTrigger(SelectionListValuationRule rule) =>
        !string.IsNullOrWhiteSpace(rule.Trigger?.Code) &&
        !string.IsNullOrWhiteSpace(rule.Trigger.Description) &&
        rule.Trigger.Code is not ("unknown" or "unresolved") &&
        (rule.Trigger.Code != "source-defined" || !string.Equals(rule.Trigger.Description.Trim(), rule.Raw?.Trim(), StringComparison.OrdinalIgnoreCase));

    public static bool RequiresDeviation(SelectionListDecision decision)
        => !string.IsNullOrEmpty(decision.OtherOutcomeCode);

    public static void Validate(SelectionListValidationSettings profile, SelectionListCatalog catalog, SelectionListDecision decision)
    {
        if (decision is null || decision.Conditions is null) throw new InvalidOperationException("De beoordeling ontbreekt.");
        if (decision.Markings is null) throw new InvalidOperationException("De markeringen ontbreken.");
        // Markings are checked before any reason, outcome or catalog check, so their errors
        // surface first.
        decision.Markings.Validate(profile);
        if (!string.IsNullOrEmpty(decision.DeviationReason) &&
            profile.DeviationReasons.All(reason => reason.Code != decision.DeviationReason))
            throw new InvalidOperationException("Kies een geldige redencode.");
        if (decision.Explanation?.Length > 4000)
            throw new InvalidOperationException("De toelichting mag maximaal 4000 tekens bevatten.");
        // Another outcome excludes type, subtype, rule and condition answers, needs a reason code,
        // and skips catalog evaluation.
        if (RequiresDeviation(decision))
        {
            var otherOutcome = profile.OtherOutcomes.SingleOrDefault(o => o.Code == decision.OtherOutcomeCode)
                ?? throw new InvalidOperationException("Onbekende andere uitkomst.");
            if (!string.IsNullOrEmpty(decision.ClassKey) || !string.IsNullOrEmpty(decision.SubclassKey) || !string.IsNullOrEmpty(decision.ValuationRuleId) || decision.Conditions.Count > 0)
                throw new InvalidOperationException("Een andere uitkomst kan niet gecombineerd worden met classificatie.");
            if (string.IsNullOrEmpty(decision.DeviationReason)) throw new InvalidOperationException("Kies een redencode voor de andere uitkomst.");
            return;
        }
        if (!string.IsNullOrEmpty(decision.DeviationReason)) throw new InvalidOperationException("Een redencode hoort uitsluitend bij een andere uitkomst.");
        var computed = Evaluate(catalog, decision);
        if (computed.Error is not null) throw new InvalidOperationException(computed.Error);
        // The chosen rule id must be one of the rules Evaluate returned, compared exactly.
        if (!computed.Rules.Any(r => r.RuleId == decision.ValuationRuleId)) throw new InvalidOperationException("Kies een toepasselijke waardering.");
    }
}
