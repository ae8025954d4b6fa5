/*
 * Binds a locator's filter settings to the UI: minimum confidence, negative confidence,
 * alternative sort order, field formatter and validation rule. Each property reads from and writes
 * through to Locator, raising change notification only when the value differs. The formatter and
 * rule lists are rebuilt on every read, sorted by name, with a placeholder named "<None>" at index
 * 0 that the setters turn back into null. The field list depends on the chosen rule, so changing
 * the rule also re-notifies the field selection and the field list.
 */
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.FieldFormatters;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.UI.Gui;
using System.Collections.Generic;
using System.Linq;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels;

    #region Filter

    public class LocatorFilterViewModel : ObservableObjectWithContext
    {
        public LocatorFilterViewModel(BaseLocator locator)
        {
            Locator = locator;
        }

        public BaseLocator Locator { get; set; }

        public int MinConfidence
        {
            get
            {
                return Locator.MinConfidence;
            }
            set
            {
                if (Locator.MinConfidence != value)
                {
                    Locator.MinConfidence = value;
                    OnPropertyChanged("MinConfidence");
                }
            }
        }

        public bool AllowNegativeConfidence
        {
            get
            {
                return Locator.AllowNegativeConfidence;
            }
            set
            {
                if (Locator.AllowNegativeConfidence != value)
                {
                    Locator.AllowNegativeConfidence = value;
                    OnPropertyChanged("AllowNegativeConfidence");
                }
            }
        }

        public AlternativeSortTypes AlternativeSortType
        {
            get
            {
                return Locator.AlternativeSortType;
            }
            set
            {
                if (Locator.AlternativeSortType != value)
                {
                    Locator.AlternativeSortType = value;
                    OnPropertyChanged("AlternativeSortType");
                }
            }
        }
        /// <summary>
        /// Value and description pairs for every AlternativeSortTypes member, for a selection list.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> AlternativeSortTypesList
        {
            get { return EnumHelper.GetAllValuesAndDescriptions<AlternativeSortTypes>(); }
        }

        public FieldFormatterBase SelectedFieldFormatter
        {
            get
            {
                return Locator.Formatter as FieldFormatterBase;
            }
            set
            {
                // Compares by reference. Picking the "<None>" entry, matched by name ignoring
                // case, stores null, and then no SelectedFieldFormatter notification is raised;
                // only a real formatter raises one.
                if (Locator.Formatter != value)
                {
                    if (value.Name.Equals("<None>", System.StringComparison.InvariantCultureIgnoreCase))
                    {
                        Locator.Formatter = null;
                    }
                    else
                    {
                        Locator.Formatter = value;
                        OnPropertyChanged("SelectedFieldFormatter");
                    }
                }
            }
        }

        public List<FieldFormatterBase> FieldFormattersList
        {
            get
            {
                // A new list and a new placeholder are made on each read, so the placeholder is
                // never the stored formatter. While none is set, the getter returns null.
                List<FieldFormatterBase> list = FieldFormattersCollection.AllItems.OrderBy(p => p.Name).ToList();
                list.Insert(0, new FieldFormatterSimple { Name = "<None>" });
                return list;
            }
        }

        public ValidationRuleBase SelectedValidationRule
        {
            get
            {
                return Locator.ValidationRule as ValidationRuleBase;
            }
            set
            {
                // Selecting "<None>" clears the rule. In both branches the field selection and
                // field list are re-notified, because the available fields depend on the rule.
                if (Locator.ValidationRule != value)
                {
                    if (value.Name.Equals("<None>", System.StringComparison.InvariantCultureIgnoreCase))
                    {
                        Locator.ValidationRule = null;
                    }
                    else
                    {
                        Locator.ValidationRule = value;
                        OnPropertyChanged("SelectedValidationRule");
                    }
                    OnPropertyChanged("SelectedValidationRuleField");
                    OnPropertyChanged("ValidationRuleFieldsList");
                }
            }
        }

        public List<ValidationRuleBase> ValidationRulesList
        {
            get
            {
                List<ValidationRuleBase> list = ValidationRulesCollection.AllItems.OrderBy(p => p.Name).ToList();
                list.Insert(0, new ValidationRuleSimple { Name = "<None>" });
                return list;
            }
        }

        public IValidationRuleField SelectedValidationRuleField
        {
            get
            {
                return Locator.ValidationRuleField;
            }
            set
            {
                if (Locator.ValidationRuleField != value)
                {
                    Locator.ValidationRuleField = value;
                    OnPropertyChanged("SelectedValidationRuleField");
                }
            }
        }

        /// <summary>
        /// Yields null when no rule is set or the rule type has no fields. Only Lookup rules supply
        /// a list, and an unlisted rule type throws.
        /// </summary>
        public List<IValidationRuleField> ValidationRuleFieldsList
        {
            get
            {
                if (Locator.ValidationRule == null) return null;

                switch (Locator.ValidationRule.ValidationRuleType)
                {
                    case ValidationRuleTypes.Lookup:
                        // ToList returns a new list holding the same field objects as the rule's
                        // Fields.
                        return (Locator.ValidationRule as ValidationRuleLookup).Fields.Select(p => p).ToList();
                    case ValidationRuleTypes.Simple:
                    case ValidationRuleTypes.List:
                    case ValidationRuleTypes.Regex:
                    case ValidationRuleTypes.Date:
                    case ValidationRuleTypes.Function:
                        return null;
                    default:
                        throw new System.Exception("Unhandled validation rule type: " + Locator.ValidationRule.ValidationRuleType);

                }
            }
        }

    }
    #endregion
