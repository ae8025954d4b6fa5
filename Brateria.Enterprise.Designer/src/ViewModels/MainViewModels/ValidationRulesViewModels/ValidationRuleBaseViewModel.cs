/*
 * Edits one validation rule by passing each property straight through to Item and raising a change
 * notification only when the stored value actually differs. Derived editors reach their own rule
 * fields through Item as well. A test panel works from TestValue and TestResult.
 * ProcessTestCommand calls ProcessTest, which derived editors may override, and that runs the rule
 * once on TestValue and writes "Valid" or the rule's error text back into TestResult. Item must be
 * set before any property is read.
 */
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.UI.Gui;
using System;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Common.Structures;
using Telerik.Windows.Controls;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Core.Settings;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.ValidationRulesViewModels
{


    /// <summary>
    /// Base for rule editors. Every property writes straight through to Item, which must be
    /// non-null.
    /// </summary>
    public abstract class ValidationRuleBaseViewModel : TreeViewItemViewModel, ISettingsObjectViewModel
    {

        /// <summary>
        /// The item is stored as given, with no null check, so a null item fails only on the first
        /// property access.
        /// </summary>
        public ValidationRuleBaseViewModel(ValidationRuleBase item) : base()
        {
            Item = item;

        }
        /// <summary>
        /// Assigning a new Item raises no notifications, so bound fields keep showing the old
        /// rule's values until they are read again.
        /// </summary>
        public ValidationRuleBase Item { get; set; }

        public override string Name
        {
            get => Item.Name;
            set
            {
                // If the stored value is null, it always assigns and raises, even when value is
                // null too.
                if (Item.Name == null || !Item.Name.Equals(value))
                {
                    Item.Name = value;
                    OnPropertyChanged(nameof(Name));
                }
            }
        }

        public string Description
        {
            get => Item.Description;
            set
            {
                // When a non-null value is replaced by null, Equals(null) is false, so null is
                // stored and the change is raised; for example, "abc" set to null takes this
                // branch.
                if (Item.Description == null || !Item.Description.Equals(value))
                {
                    Item.Description = value;
                    OnPropertyChanged(nameof(Description));
                }
            }
        }

        public string ErrDescription
        {
            get => Item.ErrDescription;
            set
            {
                if (Item.ErrDescription == null || !Item.ErrDescription.Equals(value))
                {
                    Item.ErrDescription = value;
                    OnPropertyChanged(nameof(ErrDescription));
                }
            }
        }

        public Guid Id
        {
            get => Item.Id;
            set
            {
                // Guids compare by value, so assigning an equal Guid raises nothing.
                if (!Item.Id.Equals(value))
                {
                    Item.Id = value;
                    OnPropertyChanged(nameof(Id));
                }
            }
        }

        public bool AllowEmptyField
        {
            get => Item.AllowEmptyField;
            set
            {
                // Assigning the same bool is a no-op with no notification.
                if (Item.AllowEmptyField != value)
                {
                    Item.AllowEmptyField = value;
                    OnPropertyChanged(nameof(AllowEmptyField));
                }
            }
        }

        public bool MakeSuspiciousValid
        {
            get => Item.MakeSuspiciousValid;
            set
            {
                if (Item.MakeSuspiciousValid != value)
                {
                    Item.MakeSuspiciousValid = value;
                    OnPropertyChanged(nameof(MakeSuspiciousValid));
                }
            }
        }

        /// <summary>
        /// TestValue and TestResult live only in this view model and are never written to Item.
        /// Their setters raise on every assignment, even when the value is equal.
        /// </summary>
        private String _testValue;
        public String TestValue
        {
            get => _testValue;
            set
            {
                _testValue = value;
                OnPropertyChanged(nameof(TestValue));
            }

        }

        private String _testResult;
        public String TestResult
        {
            get => _testResult;
            set
            {
                _testResult = value;
                OnPropertyChanged(nameof(TestResult));
            }

        }

        private DelegateCommand _processTestCommand;
        public DelegateCommand ProcessTestCommand
        {
            get
            {
                // The command is created on first read and then reused. Its can-execute check
                // always returns true, so the test button is never disabled.
                if (_processTestCommand == null)
                    _processTestCommand = new DelegateCommand(p => ProcessTest(),
                        p => true);

                return _processTestCommand;
            }
        }
        /// <summary>
        /// Runs the rule once on TestValue, using an empty WorkflowDocument, index 0 and a result
        /// already marked as validation-confirmed.
        /// </summary>
        protected virtual void ProcessTest()
        {
            var progress = new ConsoleProgress<object>(UpdateWindow);
            // Progress reports go to UpdateWindow, which ignores them.
            IValidationRuleResult valid = Item.Execute(new WorkflowDocument(null, ""), new ExtractionResult() { Value = TestValue, IsValidationConfirmed = true}, 0, progress, CancellationToken.None, default(SrcApplications), new BaseDocumentProcess(0, null));

            // Only IsValidAll chooses the text. On failure, the result's ErrDescription is shown
            // unchanged.
            if (valid.IsValidAll)
                TestResult = "Valid";
            else
                TestResult = valid.ErrDescription;
        }

        /// <summary>
        /// It is protected so that overriding tests can hand the same no-op handler to their
        /// ConsoleProgress.
        /// </summary>
        protected void UpdateWindow(object data)
        {
        }

        /// <summary>
        /// Exposes the edited rule itself, not a copy, to ISettingsObjectViewModel.
        /// </summary>
        public ISettingsObject SettingsObject
        {
            get
            {
                return Item;
            }
        }
    }
}
