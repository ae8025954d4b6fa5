/*
 * Base view model for one field formatter in the designer tree. It wraps a FieldFormatterBase,
 * mirrors its name, description and id as notifying properties, and lets the user try the
 * formatter on a sample value. Typing into TestValue re-evaluates the test command. Running it
 * validates the item first, then either shows the joined validation errors or executes the
 * formatter against a new WorkflowDocument, putting the returned string in TestResult. Derived
 * classes add type-specific settings and may override ProcessTest.
 */
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.FieldFormatters;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using System;
using System.Linq;
using System.Threading;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.FieldFormattersViewModels;

public abstract class FieldFormatterBaseViewModel : TreeViewItemViewModel, ISettingsObjectViewModel
{
    private string _testValue;
    private string _testResult;

    public FieldFormatterBaseViewModel(FieldFormatterBase item)
    {
        Item = item;
    }

    /// <summary>
    /// The settings object being edited. Every wrapper property reads and writes it directly, so
    /// edits land on the item without a separate commit step.
    /// </summary>
    public FieldFormatterBase Item { get; set; }

    #region Data

    public override string Name
    {
        get
        {
            return Item.Name;
        }
        set
        {
            if (Item.Name == null || !Item.Name.Equals(value))
            {
                Item.Name = value;
                OnPropertyChanged(nameof(Name));
            }
        }
    }

    public string Description
    {
        get
        {
            return Item.Description;
        }
        set
        {
            if (Item.Description == null || !Item.Description.Equals(value))
            {
                Item.Description = value;
                OnPropertyChanged(nameof(Description));
            }
        }
    }

    public Guid Id
    {
        get
        {
            return Item.Id;
        }
        set
        {
            if (!Item.Id.Equals(value))
            {
                Item.Id = value;
                OnPropertyChanged(nameof(Id));
            }
        }
    }

    public string TestValue
    {
        get { return _testValue; }
        set
        {
            _testValue = value;
            OnPropertyChanged(nameof(TestValue));
            // Re-queries the command's can-execute predicate so the test action becomes available
            // as soon as the value is non-blank.
            ProcessTestCommand.InvalidateCanExecute();
        }
    }

    public string TestResult
    {
        get { return _testResult; }
        set
        {
            _testResult = value;
            OnPropertyChanged(nameof(TestResult));
        }
    }

    #endregion Data

    #region ProcessTest

    Telerik.Windows.Controls.DelegateCommand _processTestCommand;
    /// <summary>
    /// Created lazily on first read; it can execute only while TestValue holds non-whitespace text.
    /// </summary>
    public Telerik.Windows.Controls.DelegateCommand ProcessTestCommand => _processTestCommand ??
        (_processTestCommand = new Telerik.Windows.Controls.DelegateCommand(p =>
        {
            ProcessTest();
        }, p =>
        {
            return !string.IsNullOrWhiteSpace(TestValue);
        })
        );

    protected virtual void ProcessTest()
    {
        var progress = new ConsoleProgress<object>(data => UpdateWindow(data));
        // Collects each validation error message, one per line; an empty result means the item
        // passed validation.
        string err = string.Join(Environment.NewLine, Item.Validate().Select(p => p.ErrString));

        if (string.IsNullOrWhiteSpace(err))
        {
            // Runs the formatter with index 0, no cancellation and SrcApplications.Other, wrapping
            // the test text as the extraction value; its return string becomes the displayed
            // result.
            err = Item.Execute(new WorkflowDocument(), new ExtractionResult() { Value = TestValue }, 0, progress, CancellationToken.None, SrcApplications.Other);
        }

        TestResult = err;
    }

    /// <summary>
    /// Target of the ConsoleProgress callback; its body is empty, so progress reports have no
    /// visible effect.
    /// </summary>
    protected void UpdateWindow(object data)
    {
    }

    #endregion ProcessTest

    /// <summary>
    /// Exposes the wrapped item through ISettingsObjectViewModel.
    /// </summary>
    public ISettingsObject SettingsObject => Item;
}
