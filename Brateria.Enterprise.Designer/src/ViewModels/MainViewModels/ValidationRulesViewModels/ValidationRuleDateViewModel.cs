/*
 * Exposes a date validation rule's settings to the designer UI, with each property reading and
 * writing straight through to the ValidationRuleDate held in the base view model's Item. A change
 * notification is raised only when the value actually differs. The formatter picker offers a list
 * whose first entry is a "<Default>" placeholder, which maps to a null formatter in the settings,
 * so null on the settings side and the placeholder on the UI side mean the same choice.
 * ProcessTest runs the rule against the typed test value and writes a verdict to TestResult.
 */
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.FieldFormatters;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Common.Structures;
using System;
using System.Collections.Generic;
using System.Linq;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Core.Settings;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.ValidationRulesViewModels
{
    public class ValidationRuleDateViewModel : ValidationRuleBaseViewModel
    {

        public ValidationRuleDateViewModel(ValidationRuleBase item) : base(item)
        {
        }

        /// <summary>
        /// Item is cast with `as`, so if it is not a ValidationRuleDate this is null and every
        /// property below throws NullReferenceException when read or written.
        /// </summary>
        public ValidationRuleDate Settings
        {
            get => Item as ValidationRuleDate;
        }

        public bool CheckDaysAfter
        {
            get => Settings.CheckDaysAfter;
            set
            {
                if (Settings.CheckDaysAfter != value)
                {
                    Settings.CheckDaysAfter = value;
                    OnPropertyChanged(nameof(CheckDaysAfter));
                }
            }
        }

        public bool CheckDaysBefore
        {
            get => Settings.CheckDaysBefore;
            set
            {
                if (Settings.CheckDaysBefore != value)
                {
                    Settings.CheckDaysBefore = value;
                    OnPropertyChanged(nameof(CheckDaysBefore));
                }
            }
        }

        public int DaysAfter
        {
            get => Settings.DaysAfter;
            set
            {
                if (Settings.DaysAfter != value)
                {
                    Settings.DaysAfter = value;
                    OnPropertyChanged(nameof(DaysAfter));
                }
            }
        }

        public int DaysBefore
        {
            get => Settings.DaysBefore;
            set
            {
                if (Settings.DaysBefore != value)
                {
                    Settings.DaysBefore = value;
                    OnPropertyChanged(nameof(DaysBefore));
                }
            }
        }

        public DateTime ReferenceDate
        {
            get => Settings.ReferenceDate;
            set
            {
                if (!Settings.ReferenceDate.Equals(value))
                {
                    Settings.ReferenceDate = value;
                    OnPropertyChanged(nameof(ReferenceDate));
                }
            }
        }

        public bool IsReferenceDateToday
        {
            get => Settings.IsReferenceDateToday;
            set
            {
                if (Settings.IsReferenceDateToday != value)
                {
                    Settings.IsReferenceDateToday = value;
                    OnPropertyChanged(nameof(IsReferenceDateToday));
                    // ReferenceDate is announced as well, so bindings re-read the date whenever
                    // the today flag flips.
                    OnPropertyChanged(nameof(ReferenceDate));
                }
            }
        }


        public FieldFormatterBase SelectedDateFormatter
        {
            get
            {
                // When no formatter is stored, the "<Default>" placeholder at index 0 is returned,
                // so the picker shows a selection instead of being blank.
                if (Settings.Formatter == null)
                {
                    return DateFormattersList.First();
                }
                else
                {
                    return Settings.Formatter;
                }
            }
            set
            {
                if (Settings.Formatter != value)
                {

                    // The placeholder is recognised by its Name, so any formatter named
                    // "<Default>" clears the setting. A formatter that is not a FieldFormatterDate
                    // is also stored as null by the `as` cast, the same as choosing the default.
                    if (value.Name.Equals("<Default>"))
                    {
                        Settings.Formatter = null;
                    }
                    else
                    {
                        Settings.Formatter = value as FieldFormatterDate;
                    }

                    OnPropertyChanged(nameof(SelectedDateFormatter));
                }
            }
        }

        private List<FieldFormatterBase> _dateFormattersList = null;
        public List<FieldFormatterBase> DateFormattersList
        {
            get
            {
                // The list is built lazily once and cached for the life of this view model, so the
                // getter above always returns the same placeholder instance. That keeps reference
                // equality with the item the picker has selected.
                if (_dateFormattersList == null)
                {
                    _dateFormattersList = FieldFormattersCollection.DateFieldFormatters.ToList();
                    _dateFormattersList.Insert(0, new FieldFormatterDate() { Name = "<Default>" });
                }
                return _dateFormattersList;
            }
         
        }

        protected override void ProcessTest()
        {
            var progress = new ConsoleProgress<object>(UpdateWindow);
            // Blank or whitespace input skips the parse check and goes to the rule unchanged,
            // leaving the rule to decide whether an empty date is acceptable. Text that
            // DateTime.TryParse cannot read under the current culture is rejected before the rule
            // runs.
            if (DateTime.TryParse(TestValue, out _) || string.IsNullOrWhiteSpace(TestValue))
            {
                // The rule runs with a throwaway WorkflowDocument, an ExtractionResult carrying
                // only the test text, index 0, a token that cannot be cancelled and a default
                // SrcApplications. Progress messages are routed to UpdateWindow.
                IValidationRuleResult valid = Item.Execute(new WorkflowDocument(null, ""), new ExtractionResult() { Value = TestValue}, 0, progress, CancellationToken.None, default(SrcApplications), new BaseDocumentProcess(0, null));

                // IsValidAll true gives "Valid"; otherwise the rule's own error description is
                // shown.
                if (valid.IsValidAll)
                    TestResult = "Valid";
                else
                    TestResult = valid.ErrDescription;
            }

            else
            {
                TestResult = "Date is not in a valid format";
            }

        }
    }
}
