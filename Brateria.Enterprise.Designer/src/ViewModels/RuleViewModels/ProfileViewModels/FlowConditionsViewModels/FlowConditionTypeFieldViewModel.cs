/*
 * Edits the field-based part of a flow condition, letting the user pick a field formatter and a
 * validation rule. Each choice comes from a list sorted by name that starts with a "<None>"
 * placeholder. The lists are rebuilt from the shared formatter and rule collections on every read.
 * The selection setters write straight into the FlowConditionTypeField held by the base class and
 * turn the placeholder into null.
 */
using System.Collections.Generic;
using System.Linq;
using Brateria.Enterprise.Activities.Condition.Settings.ConditionTypes;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.FieldFormatters;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.BaseTypeViewModels;
using ActivityProcessTypeFieldViewModel = Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.BaseTypeViewModels.ActivityProcessTypeFieldViewModel;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.FlowConditionsViewModels;

public sealed class FlowConditionTypeFieldViewModel : ActivityProcessTypeFieldViewModel
{
    public FlowConditionTypeFieldViewModel(TreeViewItemViewModel parent, ActivityProcessTypeField type) : base(parent, type)
    {
        // Flow condition fields are always handled as text.
        ExtractionFieldType = FieldTypes.Document;
    }

    #region Properties



    /// <summary>
    /// Casts the base settings with as, so this is null when they are of another type.
    /// </summary>
    public FlowConditionTypeField Settings => base.Settings as FlowConditionTypeField;

    public FieldFormatterBase SelectedFieldFormatter
    {
        get => Settings.Formatter;
        set
        {
            // Selecting the same instance again is a no-op.
            if (ReferenceEquals(Settings.Formatter, value)) return;

            // "<None>" is matched by name, not by reference, because the list builds a new
            // placeholder on each read. Choosing it stores null.
            if (value.Name.Equals("<None>"))
            {
                // This path returns before OnPropertyChanged, so no change notification is raised
                // when the formatter is cleared.
                Settings.Formatter = null;
                return;
            }
            Settings.Formatter = value;
            OnPropertyChanged(nameof(SelectedFieldFormatter));
        }
    }

    public List<FieldFormatterBase> FieldFormattersList
    {
        get
        {
            // Sorts into a new list on each read; the shared collection itself is not reordered.
            var filters = FieldFormattersCollection.AllItems.OrderBy(p => p.Name).ToList();
            // A fresh "<None>" placeholder heads the sorted list on every read.
            filters.Insert(0, new FieldFormatterSimple { Name = "<None>" });
            return filters;
        }
    }

    public ValidationRuleBase SelectedValidationRule
    {
        get => Settings.ValidationRule;
        set
        {
            if (ReferenceEquals(Settings.ValidationRule, value)) return;

            if (value.Name.Equals("<None>"))
            {
                Settings.ValidationRule = null;
                return;
            }
            Settings.ValidationRule = value;
            OnPropertyChanged(nameof(SelectedValidationRule));
        }
    }

    public List<ValidationRuleBase> ValidationRulesList
    {
        get
        {
            // Rules implementing IValidationRuleMulti are left out of the choices.
            List<ValidationRuleBase> ruleList = ValidationRulesCollection.AllItems
                .Where(p=> p is not IValidationRuleMulti).OrderBy(p => p.Name).ToList();
            // Index 0 is the placeholder, so the first entry a binding shows always means no rule.
            ruleList.Insert(0, new ValidationRuleSimple { Name = "<None>" });
            return ruleList;
        }
    }

    #endregion
}
