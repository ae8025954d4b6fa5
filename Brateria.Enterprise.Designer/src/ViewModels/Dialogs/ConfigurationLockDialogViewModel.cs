/*
 * Backs a dialog shown when a configuration is locked by another session, offering read-only
 * access, a forced unlock or cancel. The message is built from the lock info passed in. Each
 * command stores its choice in Result and then closes the window bound to this instance.
 * DialogResult is true for every choice, so callers must read Result to tell them apart.
 */
using System.Linq;
using System.Windows;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.Helper_Classes;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.ViewModels.Dialogs;

public class ConfigurationLockDialogViewModel : ObservableObjectWithContext
{
    private readonly ConfigurationLockManager.ConfigurationLockInfo _lockInfo;

    public ConfigurationLockDialogViewModel(ConfigurationLockManager.ConfigurationLockInfo lockInfo)
    {
        _lockInfo = lockInfo;
        InitializeCommands();
    }

    public string Title => "Configuration in use";

    /// <summary>
    /// Shows only the file name of the lock path, and the lock time as day-month-year with 24-hour
    /// time.
    /// </summary>
    public string Message => $"Configuration '{System.IO.Path.GetFileName(_lockInfo.ConfigurationPath)}' is currently in use by another user:\n\n" +
           $"User: {_lockInfo.UserName}\n" +
           $"Machine: {_lockInfo.MachineName}\n" +
           $"Session start: {_lockInfo.LockTime:dd-MM-yyyy HH:mm:ss}\n\n";

    public DelegateCommand ReadOnlyCommand { get; private set; }
    public DelegateCommand ForceUnlockCommand { get; private set; }
    public DelegateCommand CancelCommand { get; private set; }
    public ConfigurationLockDialogResult Result { get; set; }

    private void InitializeCommands()
    {
        ReadOnlyCommand = new DelegateCommand(_ =>
        {
            Result = ConfigurationLockDialogResult.ReadOnly;
            CloseDialog();
        }, _ => true);

        ForceUnlockCommand = new DelegateCommand(_ =>
        {
            Result = ConfigurationLockDialogResult.ForceUnlock;
            CloseDialog();
        }, _ => true);

        CancelCommand = new DelegateCommand(_ =>
        {
            Result = ConfigurationLockDialogResult.Cancel;
            CloseDialog();
        }, _ => true);
    }

    private void CloseDialog()
    {
        // The window is found by matching its DataContext to this instance; if none matches,
        // Result is still set but nothing closes.
        var window = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.DataContext == this);
        if (window != null)
        {
            window.DialogResult = true;
            window.Close();
        }
    }
}
