/*
 * Renders a two-step decision form for one document. Step one picks a catalog classification from
 * the proposed candidates, from the catalog tree or as an alternative outcome. Step two shows the
 * valuation that follows from that choice and lets the user answer conditions and pick a rule. The
 * component edits the Decision parameter in place, and every handler that changes Decision hands
 * its work to the parent's Run delegate. Handlers that set a type, subtype or condition answer end
 * with Recompute, so the stored rule id follows the new state. The valuation itself is never
 * stored: Assessment evaluates the catalog against the current Decision on each read.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Authorization;
using Brateria.Components.Components.EvviviaButton;
using Brateria.Components.Components.EvviviaField;
using Brateria.Components.Components.EvviviaSelect;
using Brateria.Components.Models;
using Brateria.Components.Styles;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators.SelectionList;
using SelectionListProcess = Brateria.Enterprise.SelectionListModel.CatalogMatching.SelectionListProcess;
using SelectionListValuationRule = Brateria.Enterprise.SelectionListModel.CatalogMatching.SelectionListValuationRule;
using Brateria.Enterprise.Activities.Inventory.Services;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Portal.Services.SelectionList;
using Brateria.Enterprise.Portal.Shared.Components;

namespace Brateria.Enterprise.Portal.Shared.SelectionList;

[Authorize]
public class SelectionListChoices : ComponentBase
{
    [Parameter] public SelectionListDocument Document { get; set; } = default!;
    /// <summary>
    /// Edited in place by the handlers; OnParametersSet compares its object identity, not its
    /// contents, to decide whether to reset the panels.
    /// </summary>
    [Parameter] public SelectionListDecision Decision { get; set; } = default!;
    [Parameter] public bool Disabled { get; set; }
    /// <summary>
    /// Every change to Decision is wrapped in an Action and passed here rather than applied
    /// directly, so the parent decides how each change is carried out.
    /// </summary>
    [Parameter] public Func<Action, Task> Run { get; set; } = default!;

    /// <summary>
    /// The empty value means unanswered. "True" and "False" are what bool.ToString produces and
    /// bool.TryParse accepts, so a stored answer round-trips through the select and Answer.
    /// </summary>
    private static readonly IReadOnlyList<EvviviaOption<string>> ConditionOptions =
    [
        new("", "Onbekend"), new("True", "Ja"), new("False", "Nee")
    ];

    /// <summary>
    /// Whether the catalog tree is open. Every writer of _tree and _other keeps at most one of them
    /// true.
    /// </summary>
    private bool _tree;
    private bool _other;
    /// <summary>
    /// The Decision instance last seen by OnParametersSet; a different instance triggers a reset of
    /// the panel flags.
    /// </summary>
    private SelectionListDecision? _currentDecision;
    /// <summary>
    /// Used as the key of the catalog tree component. Incrementing it makes Blazor dispose the old
    /// tree instance and create a new one, discarding its internal state.
    /// </summary>
    private int _catalogGeneration;

    private bool CatalogVisible => _tree;
    private bool OutcomesVisible => _other;

    /// <summary>
    /// Sequence numbers are constants per call site, as Blazor's diffing requires. Gaps between
    /// them are harmless, and loops reuse the same numbers for every item.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "fieldset");
        builder.AddAttribute(1, "class", "slv-choices");
        // A disabled fieldset disables the native buttons inside it. The handlers also check
        // Disabled, because the Evvivia components get the flag separately.
        builder.AddAttribute(2, "disabled", Disabled);
        RenderClassification(builder);
        RenderValuation(builder);
        builder.CloseElement();
    }

    private void RenderClassification(RenderTreeBuilder builder)
    {
        builder.OpenElement(3, "section");
        builder.AddAttribute(4, "class", "slv-section");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "slv-section-title");
        builder.AddMarkupContent(7, "<span class=\"slv-step\">1</span>");
        builder.AddMarkupContent(8, "<h2>Classificatie</h2>");
        builder.OpenElement(9, "small");
        builder.AddAttribute(10, "title", "Catalogusversie");
        builder.AddContent(11, "Catalogus ");
        builder.AddContent(12, Document.Catalog.CatalogVersion);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "slv-candidates");
        builder.AddAttribute(16, "role", "group");
        builder.AddAttribute(17, "aria-label", "Voorgestelde typen");
        for (var i = 0; i < Document.Candidates.Count; i++)
            RenderCandidate(builder, i);
        builder.CloseElement();

        // The candidate group is still emitted when empty; this hint follows it.
        if (Document.Candidates.Count == 0)
            builder.AddMarkupContent(52, "<p class=\"slv-muted\">Geen voorstellen beschikbaar. Zoek in de catalogus of kies een andere uitkomst.</p>");

        // Shown when a class is selected that none of the candidates matches, for example one
        // picked in the tree. Wissen calls PickType(null), which clears class, subclass,
        // conditions and the rule.
        var outside = SelectedProcess;
        if (outside is not null && !Document.Candidates.Any(Chosen))
        {
            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", "slv-outside");
            builder.OpenElement(55, "span");
            builder.AddMarkupContent(56, "<small>Keuze buiten top 3</small>");
            builder.OpenElement(57, "strong");
            builder.AddContent(58, SelectionListCatalogPresentation.ChoiceTitle(Document.Catalog, outside, Decision.SubclassKey));
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenComponent<EvviviaButton>(59);
            builder.AddComponentParameter(60, "ButtonText", "Wissen");
            builder.AddComponentParameter(61, "OnButtonClick", EventCallback.Factory.Create(this, () => PickType(null)));
            builder.AddComponentParameter(62, "Variant", EvviviaVariant.Secondary);
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.OpenElement(63, "div");
        builder.AddAttribute(64, "class", "slv-inline-actions");
        builder.OpenElement(65, "button");
        builder.AddAttribute(66, "type", "button");
        builder.AddAttribute(67, "aria-expanded", CatalogVisible ? "true" : "false");
        builder.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleTree));
        builder.AddContent(69, "Niet in top 3 ");
        builder.AddMarkupContent(70, "<span>(N)</span>");
        builder.CloseElement();
        builder.OpenElement(71, "button");
        builder.AddAttribute(72, "type", "button");
        builder.AddAttribute(73, "aria-expanded", OutcomesVisible ? "true" : "false");
        builder.AddAttribute(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleOther));
        builder.AddMarkupContent(75, "Andere uitkomst ⌄");
        builder.CloseElement();
        builder.CloseElement();

        // The tree is always rendered and only its Visible parameter changes. Closing it therefore
        // keeps the instance and its state, which is reset only when _catalogGeneration changes.
        builder.OpenComponent<SelectionListCatalogTree>(77);
        builder.AddComponentParameter(78, "Catalog", Document.Catalog);
        builder.AddComponentParameter(79, "ClassKey", Decision.ClassKey);
        builder.AddComponentParameter(80, "SubclassKey", Decision.SubclassKey);
        builder.AddComponentParameter(81, "Visible", CatalogVisible);
        builder.AddComponentParameter(82, "Disabled", Disabled);
        builder.AddComponentParameter(83, "OnSelect",
            EventCallback.Factory.Create<(string Class, string? Subclass)>(this, PickCatalogChoice));
        builder.SetKey(_catalogGeneration);
        builder.CloseComponent();

        if (OutcomesVisible)
        {
            builder.OpenElement(84, "div");
            builder.AddAttribute(85, "class", "slv-outcomes");
            // The foreach variable is fresh on each iteration, so each button's lambda passes its
            // own outcome code.
            foreach (var outcome in Document.Profile.OtherOutcomes)
            {
                builder.OpenElement(86, "button");
                builder.AddAttribute(87, "type", "button");
                builder.AddAttribute(88, "aria-pressed", Decision.OtherOutcomeCode == outcome.Code ? "true" : "false");
                builder.AddAttribute(89, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PickOther(outcome.Code)));
                builder.AddContent(90, outcome.Label);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // The reason select appears only once an outcome is chosen with the panel open. Its change
        // goes through Run and leaves classification and rule untouched.
        if (OutcomesVisible && !string.IsNullOrEmpty(Decision.OtherOutcomeCode))
        {
            builder.OpenComponent<EvviviaField>(91);
            builder.AddComponentParameter(92, "Label", "Redencode");
            builder.AddComponentParameter(93, "Required", true);
            builder.AddAttribute(94, "ChildContent", (RenderFragment)(field =>
            {
                field.OpenComponent<EvviviaSelect<string>>(95);
                field.AddComponentParameter(96, "Options",
                    PortalOptions.From(Document.Profile.DeviationReasons, item => item.Code, item => item.Label));
                field.AddComponentParameter(97, "Value", Decision.DeviationReason);
                field.AddComponentParameter(98, "ValueChanged", EventCallback.Factory.Create<string>(this,
                    value => Run(() => Decision.DeviationReason = value)));
                field.AddComponentParameter(99, "Placeholder", "Kies een reden…");
                field.AddComponentParameter(100, "Disabled", Disabled);
                field.CloseComponent();
            }));
            builder.CloseComponent();
        }

        // The subtype select shows only for a selected process with subprocesses, no other outcome
        // and no valid subclass yet. Example: a class picked in the tree without subclass, whose
        // process has three subprocesses, shows it; after a pick, HasSelectedClassification turns
        // true and it disappears. With a single subprocess, SetType already fills it in.
        var selected = SelectedProcess;
        if (selected is not null && string.IsNullOrEmpty(Decision.OtherOutcomeCode) &&
            selected.Subprocesses.Count > 0 && !HasSelectedClassification)
        {
            builder.OpenComponent<EvviviaField>(101);
            builder.AddComponentParameter(102, "Label", Document.Profile.SubtypeLabel);
            builder.AddAttribute(103, "ChildContent", (RenderFragment)(field =>
            {
                field.OpenComponent<EvviviaSelect<string>>(104);
                field.AddComponentParameter(105, "Options",
                    PortalOptions.From(selected.Subprocesses, item => item.SubprocessKey, item => item.Name));
                field.AddComponentParameter(106, "Value", Decision.SubclassKey);
                field.AddComponentParameter(107, "ValueChanged", EventCallback.Factory.Create<string>(this, PickSubtype));
                field.AddComponentParameter(108, "Placeholder", "Kies een subtype");
                field.AddComponentParameter(109, "Disabled", Disabled);
                field.CloseComponent();
            }));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Single throws unless the candidate's ClassKey matches exactly one catalog process.
    /// SingleOrDefault yields null when the candidate has no subclass or one the process doesn't
    /// list.
    /// </summary>
    private void RenderCandidate(RenderTreeBuilder builder, int index)
    {
        var candidate = Document.Candidates[index];
        var process = Document.Catalog.Processes.Single(p => p.ProcessKey == candidate.ClassKey);
        var subprocess = process.Subprocesses.SingleOrDefault(s => s.SubprocessKey == candidate.SubclassKey);

        builder.OpenElement(18, "button");
        builder.AddAttribute(19, "type", "button");
        builder.AddAttribute(20, "class", "slv-candidate");
        builder.AddAttribute(21, "aria-pressed", Chosen(candidate) ? "true" : "false");
        // index is this method's own parameter, so each button's lambda keeps its own value rather
        // than the caller's shared loop variable.
        builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PickCandidate(index)));

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "slv-candidate-main");
        builder.OpenElement(25, "kbd");
        // The label is 1-based while PickCandidate takes a 0-based index, so label 2 selects index
        // 1.
        builder.AddContent(26, index + 1);
        builder.CloseElement();
        builder.OpenElement(27, "span");
        builder.OpenElement(28, "small");
        builder.AddContent(29, SelectionListCatalogPresentation.CandidateHeading(Document.Catalog, process, subprocess));
        builder.CloseElement();
        builder.OpenElement(30, "strong");
        builder.AddContent(31, subprocess?.Name ?? process.Official.Title);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(32, "span");
        builder.AddAttribute(33, "class", "slv-score");
        builder.AddContent(34, SelectionListDecisionRules.ScoreLabel(candidate));
        builder.CloseElement();
        builder.CloseElement();

        // Shown when the candidate's process has subprocesses but none matches the candidate. The
        // status "Ambiguous" chooses the wording, and the reason goes into the tooltip.
        if (subprocess is null && process.Subprocesses.Count > 0)
        {
            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "slv-candidate-foot");
            builder.AddAttribute(37, "title", candidate.WorkProcessReason);
            builder.AddContent(38, candidate.WorkProcessStatus == "Ambiguous"
                ? "Werkproces is ambigu; kies via ‘Niet in top 3’."
                : "Werkproces nog te bepalen via ‘Niet in top 3’.");
            builder.CloseElement();
        }

        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "class", "slv-candidate-foot");
        if (Document.Profile.ShowCandidateCatalogCode && !string.IsNullOrWhiteSpace(process.Code))
        {
            builder.OpenElement(41, "span");
            builder.AddAttribute(42, "class", "slv-candidate-code");
            builder.AddContent(43, "cat. ");
            builder.AddContent(44, process.Code);
            builder.CloseElement();
        }
        builder.OpenElement(45, "span");
        builder.AddAttribute(46, "class", "slv-retention");
        builder.AddContent(47, SelectionListCatalogPresentation.Retention(process, subprocess));
        builder.CloseElement();
        if (candidate.ScoreScale == SelectionListScoreScale.Percentage && candidate.Score.HasValue)
        {
            // Clamping keeps the bar within its track: 120 gives 100 and -5 gives 0. Invariant
            // culture keeps the decimal point, so 87.5 becomes "width:87.5%" whatever the current
            // culture.
            var width = Math.Clamp(candidate.Score.Value, 0d, 100d).ToString(CultureInfo.InvariantCulture);
            builder.OpenElement(48, "span");
            builder.AddAttribute(49, "class", "slv-score-track");
            builder.OpenElement(50, "span");
            builder.AddAttribute(51, "style", "width:" + width + "%");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderValuation(RenderTreeBuilder builder)
    {
        builder.OpenElement(111, "section");
        builder.AddAttribute(112, "class", "slv-section slv-valuation");

        // The rule is looked up only when evaluation succeeded. It is null when no rule id is set
        // or the id is not among the evaluated rules.
        var rule = Assessment.Error is null
            ? Assessment.Rules.SingleOrDefault(r => r.RuleId == Decision.ValuationRuleId)
            : null;
        var presentation = SelectionListValuationPresentation.Create(Document, Decision, rule);

        // A hotspot overrides the rule. With a Destroy rule and Hotspot set, the header reads "B ·
        // bewaren", and the warning below still reports the catalog's "Vernietigen" with its
        // period.
        var actionText = Decision.Markings.Hotspot || rule?.Action == "Preserve"
            ? "B · bewaren"
            : rule?.Action == "Destroy" ? "V · vernietigen" : "Nog te bepalen";

        builder.OpenElement(113, "div");
        builder.AddAttribute(114, "class", "slv-section-title");
        builder.AddMarkupContent(115, "<span class=\"slv-step\">2</span>");
        builder.AddMarkupContent(116, "<h2>Waardering</h2>");
        builder.OpenElement(117, "span");
        builder.AddAttribute(118, "class", "slv-valuation-action");
        builder.AddContent(119, actionText);
        builder.CloseElement();
        builder.CloseElement();

        // Conditions and the evaluation error appear only while a process is selected, so an error
        // without a selected process shows no message here.
        if (SelectedProcess is not null)
        {
            foreach (var condition in Assessment.Conditions)
            {
                builder.OpenComponent<EvviviaField>(120);
                builder.AddComponentParameter(121, "Label", condition.Label);
                builder.AddAttribute(122, "ChildContent", (RenderFragment)(field =>
                {
                    field.OpenComponent<EvviviaSelect<string>>(123);
                    field.AddComponentParameter(124, "Options", ConditionOptions);
                    field.AddComponentParameter(125, "Value",
                        Decision.Conditions.TryGetValue(condition.Key, out var answer) ? answer.ToString() : "");
                    field.AddComponentParameter(126, "ValueChanged",
                        EventCallback.Factory.Create<string>(this, value => Answer(condition.Key, value)));
                    field.AddComponentParameter(127, "Disabled", Disabled);
                    field.CloseComponent();
                }));
                builder.CloseComponent();
            }

            if (Assessment.Error is not null)
            {
                builder.OpenElement(128, "p");
                builder.AddAttribute(129, "role", "status");
                builder.AddAttribute(130, "class", "slv-warning");
                builder.AddContent(131, Assessment.Error);
                builder.CloseElement();
            }
        }

        // A choice is offered only between several rules. With exactly one rule, Recompute selects
        // it, and with none there is nothing to pick.
        if (Assessment.Error is null && Assessment.Rules.Count > 1)
        {
            builder.OpenComponent<EvviviaField>(132);
            builder.AddComponentParameter(133, "Label", "Waarderingsregel");
            builder.AddAttribute(134, "ChildContent", (RenderFragment)(field =>
            {
                field.OpenComponent<EvviviaSelect<string>>(135);
                field.AddComponentParameter(136, "Options",
                    PortalOptions.From(Assessment.Rules, item => item.RuleId, RuleLabel));
                field.AddComponentParameter(137, "Value", Decision.ValuationRuleId);
                field.AddComponentParameter(138, "ValueChanged", EventCallback.Factory.Create<string>(this,
                    value => Run(() => Decision.ValuationRuleId = value)));
                field.AddComponentParameter(139, "Placeholder", "Kies een waardering");
                field.AddComponentParameter(140, "Disabled", Disabled);
                field.CloseComponent();
            }));
            builder.CloseComponent();
        }

        builder.OpenElement(141, "dl");
        builder.AddAttribute(142, "class", "slv-values");
        builder.AddMarkupContent(143, "<dt>Selectielijst</dt>");
        builder.OpenElement(144, "dd");
        builder.AddContent(145, presentation.SelectionList);
        builder.CloseElement();
        builder.AddMarkupContent(147, "<dt>Bewaartermijn</dt>");
        builder.OpenElement(148, "dd");
        builder.AddContent(149, presentation.Retention);
        builder.CloseElement();
        if (presentation.DateLabel is not null)
        {
            builder.OpenElement(150, "dt");
            builder.AddContent(151, presentation.DateLabel);
            builder.CloseElement();
            builder.OpenElement(152, "dd");
            builder.AddAttribute(153, "title", presentation.DateExplanation);
            builder.AddContent(154, presentation.DateText);
            builder.CloseElement();
        }
        builder.CloseElement();

        if (Decision.Markings.Hotspot)
        {
            // The Destroy branch runs only when rule is non-null, because the null-conditional
            // comparison is false for a null rule.
            var original = rule?.Action == "Destroy" ? "Vernietigen " + rule.Period
                : rule?.Action == "Preserve" ? "Bewaren" : "Niet bepaald";
            builder.OpenElement(155, "p");
            builder.AddAttribute(156, "class", "slv-warning");
            builder.AddContent(157, "Hotspot: blijvend bewaren. Oorspronkelijke cataloguswaardering: ");
            builder.AddContent(158, original);
            builder.AddContent(159, ".");
            builder.CloseElement();
        }

        if (Decision.Markings.LegalHold)
            builder.AddMarkupContent(160, "<p class=\"slv-warning\">Juridische blokkade: vernietiging is opgeschort.</p>");

        builder.CloseElement();
    }

    /// <summary>
    /// A re-render with the same Decision object keeps the panels as the user left them. A new
    /// Decision opens the outcomes panel if it already has an outcome code. Otherwise the tree
    /// opens when there are no candidates and no class selected. The tree is also recreated.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (ReferenceEquals(_currentDecision, Decision)) return;
        _currentDecision = Decision;
        _other = !string.IsNullOrEmpty(Decision.OtherOutcomeCode);
        _tree = !_other && Document.Candidates.Count == 0 && SelectedProcess is null;
        _catalogGeneration++;
    }

    /// <summary>
    /// Opening the tree closes the outcomes panel and clears outcome, explanation and reason, but
    /// keeps the classification. Closing it changes nothing else, and the tree keeps its state
    /// because the generation is not bumped.
    /// </summary>
    public Task ToggleTree() => Disabled ? Task.CompletedTask : Run(() =>
    {
        _tree = !_tree;
        if (_tree)
        {
            _other = false;
            ClearOther();
        }
    });

    /// <summary>
    /// Sets only the field: it neither calls Run nor requests a render, so the caller must cause
    /// the re-render.
    /// </summary>
    public void CloseTree()
    {
        if (!Disabled) _tree = false;
    }

    /// <summary>
    /// Either direction clears the outcome fields and recreates the tree. Opening also clears the
    /// classification, so this path never leaves both an outcome and a class set. Closing discards
    /// a chosen outcome.
    /// </summary>
    private Task ToggleOther() => Disabled ? Task.CompletedTask : Run(() =>
    {
        _other = !_other;
        _tree = false;
        _catalogGeneration++;
        ClearOther();
        if (_other) ClearClassification();
    });

    private void ClearOther()
    {
        Decision.OtherOutcomeCode = Decision.Explanation = Decision.DeviationReason = null;
    }

    private void ClearClassification()
    {
        Decision.ClassKey = Decision.SubclassKey = Decision.ValuationRuleId = null;
        Decision.Conditions.Clear();
    }

    /// <summary>
    /// Recomputed on each read, so it sees a ClassKey assigned earlier in the same handler. It is
    /// null when ClassKey is null or unknown.
    /// </summary>
    private SelectionListProcess? SelectedProcess =>
        Document.Catalog.Processes.SingleOrDefault(p => p.ProcessKey == Decision.ClassKey);

    /// <summary>
    /// Calls Evaluate again on every read, so callers that need one consistent result, like
    /// Recompute, read it once into a local.
    /// </summary>
    private SelectionListValuations Assessment =>
        SelectionListDecisionRules.Evaluate(Document.Catalog, Decision);

    /// <summary>
    /// True when a candidate matches the decision or the decision's subclass is one of the selected
    /// process's subprocesses.
    /// </summary>
    private bool HasSelectedClassification =>
        Document.Candidates.Any(Chosen) ||
        (SelectedProcess?.Subprocesses.Any(s => s.SubprocessKey == Decision.SubclassKey) ?? false);

    /// <summary>
    /// Out-of-range indexes and the disabled state return a completed task without calling Run.
    /// </summary>
    public Task PickCandidate(int index) => index >= 0 && index < Document.Candidates.Count && !Disabled
        ? Run(() =>
        {
            var c = Document.Candidates[index];
            SetType(c.ClassKey, c.SubclassKey);
        })
        : Task.CompletedTask;

    private Task PickCatalogChoice((string Class, string? Subclass) choice) => Disabled ? Task.CompletedTask : Run(() =>
    {
        SetType(choice.Class, choice.Subclass);
    });

    private Task PickType(string? key) => Disabled ? Task.CompletedTask : Run(() => SetType(key));

    /// <summary>
    /// ClassKey is assigned first because the single-subprocess check reads SelectedProcess, and
    /// Recompute runs last so it evaluates the final Decision. Example: key "P" with no subtype,
    /// where P has one subprocess "P1", gives SubclassKey "P1". With two subprocesses it stays
    /// null.
    /// </summary>
    private void SetType(string? key, string? subtype = null)
    {
        Decision.ClassKey = key;
        Decision.SubclassKey = subtype;
        Decision.OtherOutcomeCode = Decision.Explanation = null;
        Decision.Conditions.Clear();
        if (string.IsNullOrEmpty(subtype) && SelectedProcess?.Subprocesses.Count == 1)
            Decision.SubclassKey = SelectedProcess.Subprocesses[0].SubprocessKey;
        Decision.DeviationReason = null;
        _tree = _other = false;
        Recompute();
    }

    /// <summary>
    /// Changing the subtype drops all condition answers before the rule is recomputed.
    /// </summary>
    private Task PickSubtype(string? key) => Run(() =>
    {
        Decision.SubclassKey = key;
        Decision.Conditions.Clear();
        Recompute();
    });

    /// <summary>
    /// "True" or "False" stores the bool. Onbekend's empty string fails TryParse and removes the
    /// key, so an unanswered condition is absent rather than false.
    /// </summary>
    private Task Answer(string key, string? value) => Run(() =>
    {
        if (bool.TryParse(value, out var boolean)) Decision.Conditions[key] = boolean;
        else Decision.Conditions.Remove(key);
        Recompute();
    });

    /// <summary>
    /// An alternative outcome clears the whole classification, rule, explanation, reason and
    /// conditions, and leaves only the outcomes panel open.
    /// </summary>
    private Task PickOther(string code) => Disabled ? Task.CompletedTask : Run(() =>
    {
        _tree = false;
        _other = true;
        Decision.OtherOutcomeCode = code;
        Decision.ClassKey = Decision.SubclassKey = Decision.ValuationRuleId = null;
        Decision.Explanation = Decision.DeviationReason = null;
        Decision.Conditions.Clear();
    });

    /// <summary>
    /// Exactly one rule without error is selected automatically. Any other result, including two
    /// rules, clears ValuationRuleId, so an earlier manual rule choice is dropped whenever this
    /// runs.
    /// </summary>
    private void Recompute()
    {
        var a = Assessment;
        Decision.ValuationRuleId = a.Error is null && a.Rules.Count == 1 ? a.Rules[0].RuleId : null;
    }

    /// <summary>
    /// A candidate without subclass still counts as chosen when its process has exactly one
    /// subprocess, because SetType fills that subclass in. Example: candidate A with null subclass,
    /// process A with only A1: after picking, SubclassKey is "A1", the first comparison fails and
    /// the second succeeds.
    /// </summary>
    private bool Chosen(SelectionListValidationCandidate c) =>
        Decision.ClassKey == c.ClassKey &&
        ((Decision.SubclassKey ?? "") == (c.SubclassKey ?? "") ||
         (string.IsNullOrEmpty(c.SubclassKey) && SelectedProcess?.Subprocesses.Count == 1));

    /// <summary>
    /// Builds "id · action · trigger". Any action other than "Preserve" is labelled Vernietigen
    /// with its period, and a missing trigger leaves an empty tail after the last separator.
    /// </summary>
    private static string RuleLabel(SelectionListValuationRule rule) =>
        rule.RuleId + " · " +
        (rule.Action == "Preserve" ? "Bewaren" : "Vernietigen " + rule.Period) + " · " + rule.Trigger?.Description;
}
