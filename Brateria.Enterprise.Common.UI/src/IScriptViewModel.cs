/*
 * Declares the save and save-as actions of a script view model.
 */
namespace Brateria.Enterprise.Common.UI.Gui
{
    public interface IScriptViewModel
    {
        void OnSaveAction();
        void OnSaveAsAction(string oldName = "");
    }
}
