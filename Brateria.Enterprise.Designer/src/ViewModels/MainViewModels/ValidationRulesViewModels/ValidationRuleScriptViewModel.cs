/*
 * Wraps a script validation rule for the designer and pairs it with a script editor view model
 * opened for the rule's name in the "ValidationRules" area. Save and save-as hand the editor's
 * document to ScriptHandler. ProcessTest saves first so the run uses the current script, then
 * executes the rule once on TestValue and turns the outcome into the TestResult text.
 */
using System;
using System.Threading;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Scripting;
using Brateria.Enterprise.Scripting.UI.ViewModels;
using ExtractionResult = Brateria.Enterprise.Activities.Extraction.Settings.ExtractionResult;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.ValidationRulesViewModels;

public class ValidationRuleScriptViewModel : ValidationRuleBaseViewModel, IScriptViewModel
{
    public ValidationRuleScriptViewModel(ValidationRuleBase item) : base(item)
    {
        ScriptEditorVm = new ScriptEditorViewModel(ScriptHandler.GenerateEditor(item.Name, "ValidationRules", "SampleValidationRule"), "ValidationRules");
    }

    /// <summary>
    /// Reads and writes the rule's own name; a null current name is always overwritten and
    /// notified.
    /// </summary>
    public override string Name
    {
        get => Item.Name;
        set
        {
            if (Item.Name == null || !Item.Name.Equals(value))
            {
                Item.Name = value;
                OnPropertyChanged("Name");
            }
        }
    }

    public ValidationRuleScript Settings => Item as ValidationRuleScript;

    public ScriptEditorViewModel ScriptEditorVm { get; set; }
    public void OnSaveAction()
    {
        ScriptHandler.DocumentSave(ScriptEditorVm.Document);
    }

    /// <summary>
    /// Saves under the current Name; oldName is not read.
    /// </summary>
    public void OnSaveAsAction(string oldName = "")
    {
        ScriptHandler.DocumentSaveAs(ScriptEditorVm.Document, Name);
    }

    protected override void ProcessTest()
    {
        //Save filecontent to cache before continuing
        ScriptHandler.DocumentSave(ScriptEditorVm.Document);
            
        // Progress reports from the run go to UpdateWindow.
        var progress = new ConsoleProgress<object>(UpdateWindow);
        var filecont = ScriptEditorVm.GetDocumentText();
        // Runs the rule on TestValue wrapped in an ExtractionResult marked as confirmed, with a
        // new empty WorkflowDocument and no cancellation.
        var result = Item.Execute(new WorkflowDocument(null, ""), new ExtractionResult() { Value = TestValue, IsValidationConfirmed = true }, 0, progress, CancellationToken.None, default(SrcApplications), new BaseDocumentProcess(0, null), null);

        if (result.IsValidAll)
        {
            TestResult = "Valid";
        }
        else
        {
            // Falls back to "Invalid" when the rule gives no error text or only whitespace.
            TestResult = string.IsNullOrWhiteSpace(result.ErrDescription) ? "Invalid" : result.ErrDescription;
        }
    }
}
