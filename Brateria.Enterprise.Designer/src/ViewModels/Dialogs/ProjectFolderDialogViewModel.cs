using System;
using System.IO;
using System.Windows;
using Brateria.Enterprise.Common.UI.Gui;
using Telerik.Windows.Controls;
using System.Windows.Controls;
using Brateria.Enterprise.Designer.Properties;

namespace Brateria.Enterprise.Designer.ViewModels.Dialogs
{
    /// <summary>
    /// A ViewModel for the project folder dialog.
    /// </summary>
    public class ProjectFolderDialogViewModel : ViewModelBase
    {
        #region Members and Properties

        private string _projectsFolder;
        private string _projectName;
        private DelegateCommand _browseProjectsFolderCommand;

        /// <summary>
        /// The folder in which the project folder is created.
        /// </summary>
        public string ProjectsFolder
        {
            get { return _projectsFolder; }
            set
            {
                _projectsFolder = value;
                OnPropertyChanged("ProjectsFolder");
                // CanSave depends on both properties, so every change raises it too. Otherwise the
                // save button state would go stale.
                OnPropertyChanged("CanSave");
            }
        }

        /// <summary>
        /// The name of the project folder to create.
        /// </summary>
        public string ProjectName
        {
            get { return _projectName; }
            set
            {
                _projectName = value;
                OnPropertyChanged("ProjectName");
                OnPropertyChanged("CanSave");
            }
        }

        /// <summary>
        /// Saving is allowed only with a non-blank parent folder and name, and only while the
        /// combined path does not exist yet, so an existing folder is never reused.
        /// Directory.Exists queries the file system on every evaluation.
        /// </summary>
        public bool CanSave => !string.IsNullOrWhiteSpace(_projectsFolder) && !string.IsNullOrWhiteSpace(ProjectName) && !Directory.Exists(Path.Combine(ProjectsFolder, ProjectName));

        /// <summary>
        /// Delegate command used to handle BrowseProjectsFolderCommand command.
        /// </summary>
        public DelegateCommand BrowseProjectsFolderCommand
        {
            get
            {
                return _browseProjectsFolderCommand ?? (_browseProjectsFolderCommand = new DelegateCommand(p => BrowseFolder(), p => true));
            }
        }

        /// <summary>
        /// Set the projects folder using the folder browser dialog.
        /// </summary>
        private void BrowseFolder()
        {
            var bh = new BrowseHandler();
            // Only an existing folder is offered as the start location. Otherwise the browser
            // opens at its own default.
            if (!string.IsNullOrWhiteSpace(ProjectsFolder) && Directory.Exists(ProjectsFolder))
            {
                bh.InitialDirectory = ProjectsFolder;
            }

            // Cancelling the browser leaves ProjectsFolder unchanged.
            if (bh.FolderBrowserDialog())
            {
                ProjectsFolder = bh.SelectedLocation;
            }
        }

        /// <summary>
        /// Create the project folder and close the window.
        /// </summary>
        /// <param name="w">The window.</param>
        public void SaveProjectFolder(RadWindow w)
        {
            // This guards direct callers. The window stays open when saving is not allowed.
            if (!CanSave)
            {
                return;
            }

            try
            {
                var projectFolder = System.IO.Path.Combine(ProjectsFolder, ProjectName);
                // CreateDirectory also creates missing parent folders. Invalid characters or
                // denied access throw and are reported below, and the window then stays open.
                Directory.CreateDirectory(projectFolder);

                w.DialogResult = true;
                w.Close();
            }
            catch (Exception e)
            {
                Brateria.Enterprise.Common.UI.Gui.MessageHandler.SendPopupError(Resources.Message_ProjectFolder_Title, string.Format(Resources.Message_Error_ProjectFolderInvalid, e.Message));
            }
        }

        #endregion Methods

    }
}
