/*
 * Edits a field pattern type: which extraction field it refers to, plus an optional formatter and
 * validation rule. The field choices come from walking up the view model tree to the workflow and
 * to the profile selection holding this pattern. It then collects fields of one field type from
 * the extraction activities that wf.HasEndPointActivity relates to that profile's activity. The
 * list is built on first read and cached. The formatter and rule lists put a "<None>" entry first,
 * and choosing it sets the setting to null.
 */
using System.Collections.Generic;
using System.Linq;
using Brateria.Enterprise.Activities.Extraction.Settings.Patterns.PatternTypes;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.FieldFormatters;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ProfileSelectViewModels;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.RuleSettingsViewModels.PatternTreeViewModels;

public class PatternTypeFieldViewModel : PatternTypeSimpleViewModel
{
    /// <summary>
    /// Filled on the first read of ExtractionFieldNamesList and never rebuilt, so it reflects the
    /// workflow as it was then.
    /// </summary>
    private List<string> _extractionFieldNamesList;

    public PatternTypeFieldViewModel(TreeViewItemViewModel parent, PatternTypeSimple patternType) : base(parent, patternType)
    {
    }

    #region PUBLIC PROPERTIES

    public PatternTypeField Settings => PatternType as PatternTypeField;

    public string ExtractionFieldName
    {
        // Looks the stored name up case-insensitively and returns the list's own spelling, so a
        // stored invoiceno with InvoiceNo listed gives InvoiceNo. A blank stored name, or one
        // missing from the list, gives null.
        get => ExtractionFieldNamesList.FirstOrDefault(p => !string.IsNullOrWhiteSpace(Settings.ExtractionFieldName) && p.ToLower().Equals(Settings.ExtractionFieldName.ToLower()));
        set
        {
            // A null value is always written and notified; any other value only when it differs
            // from the stored name, compared case-sensitively.
            if (value == null || !value.Equals(Settings.ExtractionFieldName))
            {
                Settings.ExtractionFieldName = value;
                OnPropertyChanged("ExtractionFieldName");

                RefreshParentView();
            }
        }
    }

    public List<string> ExtractionFieldNamesList
    {
        get
        {
            // Inside this block the field is already non-null, so the read of
            // ExtractionFieldNamesList at the end returns the field instead of building again.
            if (_extractionFieldNamesList == null)
            {
                _extractionFieldNamesList = new List<string>();

                // Walks up the parents to the nearest workflow view model and, separately, to the
                // nearest profile selection view model; either walk ends at null if none is found.
                TreeViewItemViewModel workflow = Parent;
                while (workflow != null && workflow is not IWorkflowViewModel)
                    workflow = workflow.Parent;

                TreeViewItemViewModel activity = Parent;
                while (activity != null && activity is not BaseProfileSelectViewModel)
                    activity = activity.Parent;

                if (workflow != null)
                {
                    IWorkflow wf = (workflow as IWorkflowViewModel).IWorkflow;

                    // Activities whose settings are default are skipped.
                    List<IActivityContainer> allActivities = wf.Activities
                        .Where(p => !p.ActivitySettings.IsDefault)
                        .ToList();

                    List<IActivityContainer> previousActivities = new();
                    foreach (IActivityContainer activityContainer in allActivities)
                    {
                        // Keeps each remaining activity for which HasEndPointActivity holds
                        // against the profile's activity container, at most once.
                        if (wf.HasEndPointActivity(activityContainer, 
                                (activity as BaseProfileSelectViewModel).ActivityContainer) && 
                            !previousActivities.Contains(activityContainer)) 
                            previousActivities.Add(activityContainer);
                    }

                    // Only extraction activities contribute, and from each only fields whose
                    // FieldType equals ExtractionFieldType; the names are then de-duplicated and
                    // sorted.
                    List<IActivityContainer> extractionActivities = previousActivities
                        .Where(p => p.ActivityType == ActivityTypes.Extraction)
                        .ToList();

                    foreach (IActivityContainer container in extractionActivities)
                    {
                        ((container.ActivitySettings as IExtractionSettings).LoadAllExtractionFields())
                            .Where(p => p.FieldType == ExtractionFieldType)
                            .ToList()
                            .ForEach(p => _extractionFieldNamesList.Add(p.Name));
                    }

                    _extractionFieldNamesList = _extractionFieldNamesList.Distinct().ToList();
                    _extractionFieldNamesList.Sort();
                }
                else
                {
                    // Outside a workflow the only choice is the name already stored, so the
                    // ExtractionFieldName getter can still match it; that entry is null when
                    // nothing is stored.
                    _extractionFieldNamesList.Add(Settings.ExtractionFieldName);
                }

                _extractionFieldNamesList = ExtractionFieldNamesList.Distinct().ToList();
            }

            return _extractionFieldNamesList;
        }
    }

    /// <summary>
    /// Fields are listed only when their FieldType equals this value; it can be set only from this
    /// class and derived classes.
    /// </summary>
    protected FieldTypes ExtractionFieldType { get; set; }

    #endregion

    #region FORMATTERS

    public IFieldFormatter SelectedFieldFormatter
    {
        get => Settings.Formatter;
        set
        {
            if (Settings.Formatter != value)
            {
                // The "<None>" placeholder from FieldFormattersList maps to null, and this path
                // returns without raising PropertyChanged.
                if (value.Name.Equals("<None>"))
                {
                    Settings.Formatter = null;
                    return;
                }

                Settings.Formatter = value;
                OnPropertyChanged("SelectedFieldFormatter");
            }
        }
    }

    public List<FieldFormatterBase> FieldFormattersList
    {
        get
        {
            // A new list with a new "<None>" placeholder is built on each read, sorted by name
            // with the placeholder at index 0.
            List<FieldFormatterBase> formatters = FieldFormattersCollection.AllItems.OrderBy(p => p.Name).ToList();
            formatters.Insert(0, new FieldFormatterSimple
            {
                Name = "<None>"
            });
            return formatters;
        }
    }

    #endregion

    #region VALIDATION

    public IValidationRule SelectedValidationRule
    {
        get => Settings.ValidationRule;
        set
        {
            if (Settings.ValidationRule != value)
            {
                // As with formatters, the "<None>" placeholder sets the rule to null without a
                // change notification.
                if (value.Name.Equals("<None>"))
                {
                    Settings.ValidationRule = null;
                    return;
                }

                Settings.ValidationRule = value;
                OnPropertyChanged("SelectedValidationRule");
            }
        }
    }

    public List<ValidationRuleBase> ValidationRulesList
    {
        get
        {
            // Rules implementing IValidationRuleMulti are left out of the choices; the rest are
            // sorted by name under the placeholder.
            List<ValidationRuleBase> rules = ValidationRulesCollection.AllItems.Where(p => !(p is IValidationRuleMulti)).OrderBy(p => p.Name).ToList();
            rules.Insert(0, new ValidationRuleSimple
            {
                Name = "<None>"
            });
            return rules;
        }
    }

    #endregion
}
