/*
 * Couples a locator with a script editor so its script can be edited, saved and tested. Both test
 * paths save the editor document first, run the base test step, then unload every local database
 * in DatabasesCollection.
 */
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Scripting.UI.ViewModels;
using Brateria.Enterprise.Scripting;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels;

public class ScriptLocatorViewModel : BaseLocatorViewModel, IScriptViewModel
{
    public ScriptEditorViewModel ScriptEditorVm { get; set; }

    public ScriptLocatorViewModel(BaseLocator item) : base(item)
    {
        // The editor is created once, from the locator's name plus the "Locators" and
        // "SampleLocator" arguments.
        ScriptEditorVm = new ScriptEditorViewModel(ScriptHandler.GenerateEditor(item.Name, "Locators", "SampleLocator"), "Locators");
    }

    public void OnSaveAction()
    {
        ScriptHandler.DocumentSave(ScriptEditorVm.Document);
    }

    public void OnSaveAsAction(string oldName = "")
    {
        // The document is saved under this view model's current Name.
        ScriptHandler.DocumentSaveAs(ScriptEditorVm.Document, Name);
    }

    protected override void ProcessTestFile()
    {
        // Saving before the base step means the test runs on the editor's latest text.
        ScriptHandler.DocumentSave(ScriptEditorVm.Document);
        base.ProcessTestFile();
        // Each entry is cast to LocalDatabase and unloaded once the base test step returns.
        DatabasesCollection.LocalDatabases.ForEach(p => (p as LocalDatabase).UnloadDatabase());
    }

    protected override void ProcessTestDocuments()
    {
        // Same order as ProcessTestFile: save, run the base step, then unload the local databases.
        ScriptHandler.DocumentSave(ScriptEditorVm.Document);
        base.ProcessTestDocuments();
        DatabasesCollection.LocalDatabases.ForEach(p => (p as LocalDatabase).UnloadDatabase());
    }
}
