/*
 * Backs a dialog shown when a save is refused because the user's lock session is no longer valid,
 * offering to cancel the save or force it and take over the lock. Each command stores its choice
 * in Result and then closes whichever open window has this instance as its DataContext.
 * DialogResult is set to true for both choices, so the caller can tell them apart only through
 * Result.
 */
using System.Linq;
using System.Windows;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.Helper_Classes;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.ViewModels.Dialogs;

public class ConfigurationSaveConflictDialogViewModel : ObservableObjectWithContext
{
    public ConfigurationSaveConflictDialogViewModel()
    {
        InitializeCommands();
    }

    public string Title => "Configuration Lock Conflict";

    public string Message => $"The configuration cannot be saved because your session is no longer valid.\n" +
                             $"Another user may have taken over the configuration.\n\n" +
                             $"You can:\n" +
                             $" • Cancel saving and keep your changes in the current session\n" +
                             $" • Force save and take over the lock (this may overwrite data from the other user)";

    public DelegateCommand CancelSaveCommand { get; private set; }
    public DelegateCommand ForceSaveCommand { get; private set; }
    public ConfigurationSaveConflictResult Result { get; set;}

    private void InitializeCommands()
    {
        CancelSaveCommand = new DelegateCommand(_ =>
        {
            Result = ConfigurationSaveConflictResult.Cancel;
            CloseDialog();
        }, _ => true);

        ForceSaveCommand = new DelegateCommand(_ =>
        {
            Result = ConfigurationSaveConflictResult.ForceSave;
            CloseDialog();
        }, _ => true);
    }

    private void CloseDialog()
    {
        // If no open window has this instance as DataContext, nothing closes, although Result has
        // already been set.
        var window = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.DataContext == this);
        if (window != null)
        {
            window.DialogResult = true;
            window.Close();
        }
    }
}
