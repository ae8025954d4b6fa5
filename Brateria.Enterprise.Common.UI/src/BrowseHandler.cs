/*
 * Wraps three modal pickers, the WinForms folder browser and the WPF open and save file dialogs,
 * behind one settable object. The caller fills in the input properties, calls one of the three
 * methods, and on true reads SelectedLocation for the chosen path. On cancel each method returns
 * false and leaves SelectedLocation as it was. SelectedLocation is therefore both an input, the
 * folder to preselect, and the output.
 */
namespace Brateria.Enterprise.Common.UI.Gui;

public class BrowseHandler
{
    public string InitialDirectory { get; set; }
    public string DefaultExtension { get; set; }
    public string DefaultFilter { get; set; }
    public string DefaultFileName { get; set; }
    public string SelectedLocation { get; set; }

    /// <summary>
    /// DirectoryInfo.FullName turns a relative path into an absolute one against the process's
    /// current directory, so "data" opens as the full path of that folder.
    /// </summary>
    public bool FolderBrowserDialog()
    {
        var dialog = new System.Windows.Forms.FolderBrowserDialog();

        if (!string.IsNullOrEmpty(this.InitialDirectory))
        {
            var directory = new System.IO.DirectoryInfo(this.InitialDirectory);
            dialog.SelectedPath = directory.FullName;
        }

        dialog.ShowNewFolderButton = true;

        // SelectedLocation is applied after InitialDirectory, so when both are set the previous
        // selection wins as the starting folder.
        if (!string.IsNullOrEmpty(this.SelectedLocation))
        {
            var directory = new System.IO.DirectoryInfo(this.SelectedLocation);
            dialog.SelectedPath = directory.FullName;
        }

        System.Windows.Forms.DialogResult result = dialog.ShowDialog();
        if (result == System.Windows.Forms.DialogResult.OK)
        {
            this.SelectedLocation = dialog.SelectedPath;
            return true;
        }

        return false;
    }

    /// <summary>
    /// The dot is always prepended here, so a DefaultExtension of "csv" gives ".csv".
    /// SelectedLocation is not used as a starting point by this dialog.
    /// </summary>
    public bool OpenFileDialog()
    {
        // Create OpenFileDialog
        Microsoft.Win32.OpenFileDialog dlg = new()
        {
            // Set filter for file extension and default file extension
            DefaultExt = "." + this.DefaultExtension,
            Filter = this.DefaultFilter,
        };

        if (!string.IsNullOrEmpty(this.InitialDirectory))
        {
            var directory = new System.IO.DirectoryInfo(this.InitialDirectory);
            dlg.InitialDirectory = directory.FullName;
        }

        // Display OpenFileDialog by calling ShowDialog method
        bool? result = dlg.ShowDialog();

        // Get the selected file name
        if (result == true)
        {
            // The full path of the chosen file replaces whatever SelectedLocation held before.
            this.SelectedLocation = dlg.FileName;
            return true;
        }

        return false;
    }

    /// <summary>
    /// The dot is added only when it is missing, so "xml" and ".xml" both give ".xml".
    /// DefaultExtension must not be null, because StartsWith is called on it. DefaultFileName
    /// pre-fills the name box.
    /// </summary>
    public bool SaveFileDialog()
    {
        // Create SaveFileDialog
        Microsoft.Win32.SaveFileDialog dlg = new()
        {
            // Set filter for file extension and default file extension
            DefaultExt = (!this.DefaultExtension.StartsWith(".") ? "." : string.Empty) + this.DefaultExtension,
            Filter = this.DefaultFilter,
            FileName = this.DefaultFileName,
        };

        if (!string.IsNullOrEmpty(this.InitialDirectory))
        {
            var directory = new System.IO.DirectoryInfo(this.InitialDirectory);
            dlg.InitialDirectory = directory.FullName;
        }

        // Display SaveFileDialog by calling ShowDialog method
        bool? result = dlg.ShowDialog();

        // Get the selected file name
        if (result == true)
        {
            // Like OpenFileDialog, a confirmed choice stores the full file path and a cancel keeps
            // the old value.
            this.SelectedLocation = dlg.FileName;
            return true;
        }

        return false;
    }
}
