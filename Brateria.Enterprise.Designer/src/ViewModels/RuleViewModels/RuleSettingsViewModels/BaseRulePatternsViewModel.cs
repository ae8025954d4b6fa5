/*
 * Backs the rule pattern editors by holding the rule's RulePattern, the tree node the user picked
 * (SelectedPattern) and five generic test-input slots with matching labels. Derived classes label
 * only the slots they use. A slot whose label is null or empty reports Collapsed, so the view
 * hides it. TestPatternCommand calls the derived TestPattern, which reads the slots and writes
 * TestResult. SendMessage is the callback those tests hand to Progress<ProgressMessage>.
 */
using System.Windows;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.RuleSettingsViewModels.PatternTreeViewModels;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.RuleSettingsViewModels;

public abstract class BaseRulePatternsViewModel : TreeViewItemViewModel
{
    private string _patternTestValue;
    private DelegateCommand _testPatternCommand;

    protected abstract void TestPattern();

    public RulePattern RulePattern { get; set; }

    public BasePatternTreeViewModel SelectedPattern { get; set; }

    public string PatternTestValue
    {
        get => _patternTestValue;

        set
        {
            // The static string.Equals compares ordinally and treats two nulls as equal, so
            // assigning null over null, or the same text, raises no notification.
            if (string.Equals(_patternTestValue, value))
                return;

            _patternTestValue = value;
            OnPropertyChanged(nameof(PatternTestValue));
        }
    }

    /// <summary>
    /// Generic value slots that derived classes re-expose under domain names, such as a file name
    /// or a sender, so both names read and write the same storage.
    /// </summary>
    public string TestField1Value { get; set; }

    public string TestField2Value { get; set; }

    public string TestField3Value { get; set; }

    public string TestField4Value { get; set; }

    public string TestField5Value { get; set; }

    /// <summary>
    /// Set in derived constructors; each label also decides whether its slot is shown.
    /// </summary>
    public string TestField1Label { get; set; }

    public string TestField2Label { get; set; }

    public string TestField3Label { get; set; }

    public string TestField4Label { get; set; }

    public string TestField5Label { get; set; }

    /// <summary>
    /// Computed on every read. For example, the file editor never sets TestField2Label, so
    /// TestField2Visibility is Collapsed there.
    /// </summary>
    public Visibility TestField1Visibility => string.IsNullOrEmpty(TestField1Label) ? Visibility.Collapsed : Visibility.Visible;

    public Visibility TestField2Visibility => string.IsNullOrEmpty(TestField2Label) ? Visibility.Collapsed : Visibility.Visible;

    public Visibility TestField3Visibility => string.IsNullOrEmpty(TestField3Label) ? Visibility.Collapsed : Visibility.Visible;

    public Visibility TestField4Visibility => string.IsNullOrEmpty(TestField4Label) ? Visibility.Collapsed : Visibility.Visible;

    public Visibility TestField5Visibility => string.IsNullOrEmpty(TestField5Label) ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Written by the derived TestPattern, which raises the change notification itself once the
    /// test has ended.
    /// </summary>
    public string TestResult { get; set; }

    public DelegateCommand TestPatternCommand
    {
        get
        {
            {
                // Created on first read and reused. Can-execute always returns true, so the button
                // stays enabled, and the no-selection case is handled inside TestPattern.
                _testPatternCommand ??= new DelegateCommand(
                    p => TestPattern(), 
                    p => true
                );
            }
            return _testPatternCommand;
        }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="BaseRulePatternsViewModel"/> class.
    /// </summary>
    /// <param name="pattern">The pattern.</param>
    /// <param name="parent">The Parent.</param>
    public BaseRulePatternsViewModel(RulePattern pattern, RuleSettingsViewModel parent)
    {
        RulePattern = pattern;
        // Parent is the owning RuleSettingsViewModel, which builds a new instance whenever the
        // rule's application changes.
        Parent = parent;
    }


    /// <summary>
    /// Runs wherever the Progress&lt;T&gt; posts it. Reports of type Error go to SendError, and
    /// every other type goes to SendMessage.
    /// </summary>
    protected void SendMessage(ProgressMessage message)
    {
        switch (message.Type)
        {
            case ProgressTypes.Error:
                MessageHandler.SendError(message.Text); break;

            default:
                MessageHandler.SendMessage(message.Text);
                break;
        }
    }
}
