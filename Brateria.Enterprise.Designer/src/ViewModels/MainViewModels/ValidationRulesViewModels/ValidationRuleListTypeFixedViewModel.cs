/*
 * Edits a list validation rule with a fixed set of values that are typed in as text, one value per
 * line. The Items property turns the stored ValuesList into that text and parses edited text back
 * into it. In replace mode each line holds two parts separated by ';'.
 */
using System;
using System.Text;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using ValidationRuleListType = Brateria.Enterprise.Activities.Validation.Settings.ValidationRules.ValidationRuleListType;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.ValidationRulesViewModels
{
    public class ValidationRuleListTypeFixedViewModel : ValidationRuleListTypeBaseViewModel
    {
        public ValidationRuleListTypeFixedViewModel(TreeViewItemViewModel parent, ValidationRuleListType.ValidationRuleListTypeBase type) : base(parent, type)
        {
            Settings = type as ValidationRuleListType.ValidationRuleListTypeFixed;
        }

        public ValidationRuleListType.ValidationRuleListTypeFixed Settings { get; set; }

        /// <summary>
        /// Items reads this flag both when it formats and when it parses, so the flag has to be set
        /// before Items text is assigned.
        /// </summary>
        public bool IsReplaceValues
        {
            get => Settings.IsReplaceValues;
            set
            {
                Settings.IsReplaceValues = value;
            }
        }

        public string Items
        {
            get
            {
                var result = new StringBuilder();
                // For example, with replace mode on, an item whose DisplayValue is "A" and whose
                // Value is "1" becomes the line "A;1". With replace mode off, only "1" is written.
                if (IsReplaceValues)
                {
                    foreach (var item in Settings.ValuesList)
                    {
                        result.AppendLine($"{item.DisplayValue};{item.Value}");
                    }
                    return result.ToString();
                }
                foreach (var item in Settings.ValuesList)
                {
                    result.AppendLine($"{item.Value}");
                }

                return result.ToString();
            }

            set
            {
                // RemoveEmptyEntries drops blank lines. Only Environment.NewLine separates lines,
                // so text with other line endings stays as one line. The list is cleared before it
                // is refilled, so the new text fully replaces the old values.
                var lines = value.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                Settings.ValuesList.Clear();

                foreach (var line in lines)
                {
                    if (IsReplaceValues)
                    {
                        // Only the parts before and after the first ';' are used. Any text after a
                        // second ';' is dropped.
                        // A line without ';' is stored as a plain value.
                        var parts = line.Split(';');
                        Settings.ValuesList.Add(parts.Length > 1 ? new ValidationListItem(parts[0], parts[1]) : new ValidationListItem(line));
                    }
                    else
                    {
                        Settings.ValuesList.Add(new ValidationListItem(line));
                    }
                }

                OnPropertyChanged(nameof(Items));
            }
        }
    }
}
