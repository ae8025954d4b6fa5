/*
 * Field formatter view model whose logic is a script edited in a ScriptEditorViewModel. The
 * constructor opens an editor document for the formatter's name under the FieldFormatters
 * category. The save actions hand that document to ScriptHandler, and the test saves the script
 * before executing the formatter on TestValue.
 */
using Brateria.Enterprise.Activities.Validation.Settings.FieldFormatters;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Scripting;
using Brateria.Enterprise.Scripting.UI.ViewModels;
using System.Threading;
using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.FieldFormattersViewModels;

public class FieldFormatterScriptViewModel : FieldFormatterBaseViewModel, IScriptViewModel
{
    public FieldFormatterScriptViewModel(FieldFormatterBase item) : base(item)
    {
        ScriptEditorVm = new ScriptEditorViewModel(ScriptHandler.GenerateEditor(item.Name, "FieldFormatters", "SampleFieldFormatter"), "FieldFormatters");
    }

    public FieldFormatterScript Settings
    {
        get
        {
            return Item is FieldFormatterScript scr ? scr : null;
        }
    }

    public void OnSaveAction()
    {
        ScriptHandler.DocumentSave(ScriptEditorVm.Document);
    }

    public void OnSaveAsAction(string oldName = "")
    {
        // Saves under the current Name.
        ScriptHandler.DocumentSaveAs(ScriptEditorVm.Document, Name);
    }

    public ScriptEditorViewModel ScriptEditorVm { get; set; }

    /// <summary>
    /// Unlike the base test, this override skips Validate and saves the editor document before
    /// executing.
    /// </summary>
    protected override void ProcessTest()
    {
        ScriptHandler.DocumentSave(ScriptEditorVm.Document);
        var progress = new ConsoleProgress<object>(data => UpdateWindow(data));

        string err;
        ScriptEditorVm.GetDocumentText();

        err = Item.Execute(new WorkflowDocument(), new Activities.Extraction.Settings.ExtractionResult() { Value = TestValue }, 0, progress, CancellationToken.None, Common.SrcApplications.Other);
        TestResult = err;
    }
}
