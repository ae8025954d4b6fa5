using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.ViewModels.AccountViewModels.ConnectionTypeViewModel.FileConnection;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.ViewModels.AccountViewModels.ConnectionTypeViewModel.MailConnection
{
    /// <summary>
    /// The account type cleanup view model.
    /// </summary>
    public class AccountTypeCleanupViewModel : AccountTypeBaseViewModel
    {
        private readonly CoreSettings _settings;
        /// <summary>
        /// Each command is created on first read and cached. CanExecute always returns true, so the
        /// bound buttons are never disabled, even while nothing is configured.
        /// </summary>
        private DelegateCommand _generatereportWorkingcommand;
        private DelegateCommand _generatereportExportzipscommand;
        private DelegateCommand _generatereportExportzippartscommand;
        private DelegateCommand _cleanupCommand;

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="AccountTypeCleanupViewModel"/> class.
        /// </summary>
        /// <param name="account">
        /// The account.
        /// </param>
        /// <param name="accountType">
        /// The account type.
        /// </param>
        /// <param name="baseSettings">
        /// The settings.
        /// </param>
        public AccountTypeCleanupViewModel(BaseAccountSettings account, AccountTypes accountType, CoreSettings baseSettings) : base(account, accountType)
        {
            // These settings supply the database settings and the temp folder used by every report
            // and by the cleanup.
            this._settings = baseSettings;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the name.
        /// </summary>
        public override string Name => this.Account.AccountType.ToString();

        /// <summary>
        /// Gets or sets a value indicating whether working folders are cleaned up.
        /// </summary>
        public bool IsCleanupWorking
        {
            get => this.Account.IsCleanupWorking;

            set
            {
                this.Account.IsCleanupWorking = value;
                base.OnPropertyChanged();
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether download results are cleaned up.
        /// </summary>
        public bool IsCleanupDownloadResults
        {
            get => this.Account.IsCleanupDownloadResults;

            set
            {
                this.Account.IsCleanupDownloadResults = value;
                base.OnPropertyChanged();
            }
        }

        /// <summary>
        /// Gets the generate report working command.
        /// </summary>
        public DelegateCommand GenerateReport_WorkingCommand => _generatereportWorkingcommand ?? (_generatereportWorkingcommand = new DelegateCommand(p => this.GenerateReport_WorkingFolders(), p => true));

        /// <summary>
        /// Gets the generate report export zips command.
        /// </summary>
        public DelegateCommand GenerateReport_ExportZipsCommand => _generatereportExportzipscommand ?? (_generatereportExportzipscommand = new DelegateCommand(p => this.GenerateReport_ExportZips(), p => true));
        
        /// <summary>
        /// Gets the generate report export zip parts command.
        /// </summary>
        public DelegateCommand GenerateReport_ExportZipPartsCommand => _generatereportExportzippartscommand ?? (_generatereportExportzippartscommand = new DelegateCommand(p => this.GenerateReport_ExportZipsParts(), p => true));

        /// <summary>
        /// Gets the cleanup command.
        /// </summary>
        public DelegateCommand CleanupCommand => _cleanupCommand ?? (_cleanupCommand = new DelegateCommand(p => this.Cleanup(), p => true));
        
        #endregion

        #region Private methods
        
        /// <summary>
        /// Generate report working folders.
        /// </summary>
        private void GenerateReport_WorkingFolders()
        {
            BrowseHandler saveFileHandler = new BrowseHandler
            {
                DefaultExtension = ".csv",
                DefaultFileName = $"Working folders_{DateTime.Now:yyyyMMddHHmmss}"
            };

            // The CSV is written only after the user confirms the save dialog. Cancelling scans
            // nothing.
            if (saveFileHandler.SaveFileDialog())
            {
                // Reports pass no progress sink, so building them sends no messages. Only Cleanup
                // passes one.
                CleanupHelper cleanupHelper = new CleanupHelper(_settings.DataBaseSettings, null);
                // Reports pass true here, while Cleanup passes false for the same call.
                List<WorkingFolderInstance> instances = cleanupHelper.GenerateWorkingFolderInstances(_settings.FolderSettings.TempFolder, true);
                ExportWorkingFolderInstancesToCsv(saveFileHandler.SelectedLocation, instances);
            }
        }

        /// <summary>
        /// Generate report exports zips
        /// </summary>
        private void GenerateReport_ExportZips()
        {
            BrowseHandler saveFileHandler = new BrowseHandler
            {
                DefaultExtension = ".csv",
                DefaultFileName = $"Export zips_{DateTime.Now:yyyyMMddHHmmss}"
            };

            if (!saveFileHandler.SaveFileDialog())
            {
                //Cancel
                return;
            }

            // Collects each distinct process result path once. The comparison ignores case, so
            // "C:\Out" and "c:\out" give one entry.
            List<string> processResultFolders = new List<string>();

            // Default workflow profiles are skipped, so their result paths never appear in the
            // report.
            foreach (Workflow workflow in ProfilesCollection.WorkflowProfiles.Where(p => !p.IsDefault))
            {
                if (!processResultFolders.Any(p => p.Equals(workflow.ProcessResultPath, StringComparison.OrdinalIgnoreCase)))
                {
                    //Add to list if it does not exist in the list
                    processResultFolders.Add(workflow.ProcessResultPath);
                }
            }

            CleanupHelper cleanupHelper = new CleanupHelper(_settings.DataBaseSettings, null);
            // This is the same folder list that Cleanup builds. The difference is the final
            // argument, true here and false there.
            List<DownloadExportInstance> instances = cleanupHelper.GenerateDownloadExportInstances(processResultFolders, true);
            this.ExportDownloadExportInstancesToCsv(saveFileHandler.SelectedLocation, instances);
        }

        /// <summary>
        /// Generate report exports zip parts.
        /// </summary>
        private void GenerateReport_ExportZipsParts()
        {
            BrowseHandler saveFileHandler = new BrowseHandler
            {
                DefaultExtension = ".csv",
                DefaultFileName = $"Export zip parts_{DateTime.Now:yyyyMMddHHmmss}"
            };

            if (!saveFileHandler.SaveFileDialog())
            {
                //Cancel
                return;
            }

            List<string> processResultFolders = new List<string>();

            foreach (Workflow workflow in ProfilesCollection.WorkflowProfiles.Where(p => !p.IsDefault))
            {
                if (!processResultFolders.Any(p => p.Equals(workflow.ProcessResultPath, StringComparison.OrdinalIgnoreCase)))
                {
                    //Add to list if it does not exist in the list
                    processResultFolders.Add(workflow.ProcessResultPath);
                }
            }

            CleanupHelper cleanupHelper = new CleanupHelper(_settings.DataBaseSettings, null);
            List<DownloadExportInstance> instances = cleanupHelper.GenerateDownloadZipPartInstances(processResultFolders, true);
            this.ExportDownloadExportInstancesToCsv(saveFileHandler.SelectedLocation, instances);
        }

        /// <summary>
        /// Run cleanup.
        /// </summary>
        private void Cleanup()
        {
            // Progress<T> posts each report to the synchronization context captured at
            // construction. SendMessage therefore runs on the thread that built this instance.
            IProgress<ProgressMessage> progress = new Progress<ProgressMessage>(
                delegate (ProgressMessage data)
                {
                    this.SendMessage(data);
                });

            // This follows the same rules as the reports: no default profiles, and result paths
            // are de-duplicated ignoring case.
            List<string> processResultFolders = new List<string>();

            foreach (Workflow workflow in ProfilesCollection.WorkflowProfiles.Where(p => !p.IsDefault))
            {
                if (!processResultFolders.Any(p => p.Equals(workflow.ProcessResultPath, StringComparison.OrdinalIgnoreCase)))
                {
                    //Add to list if it does not exist in the list
                    processResultFolders.Add(workflow.ProcessResultPath);
                }
            }

            CleanupHelper cleanupHelper = new CleanupHelper(_settings.DataBaseSettings, progress);

            // The lists start empty, so a category whose flag is off reaches Cleanup as an empty
            // list rather than null.
            List<DownloadExportInstance> export = new List<DownloadExportInstance>();
            List<DownloadExportInstance> zipParst = new List<DownloadExportInstance>();
            List<WorkingFolderInstance> working = new List<WorkingFolderInstance>();

            // The flags are read from the account settings at run time, so the current checkbox
            // state decides what is collected.
            if (this.Account.IsCleanupDownloadResults)
            {
                export.AddRange(cleanupHelper.GenerateDownloadExportInstances(processResultFolders, false));
                zipParst.AddRange(cleanupHelper.GenerateDownloadZipPartInstances(processResultFolders, false));
            }

            if (this.Account.IsCleanupWorking)
            {
                working.AddRange(cleanupHelper.GenerateWorkingFolderInstances(_settings.FolderSettings.TempFolder, false));
            }

            // This is called even when both flags are off. In that case all three lists are empty.
            cleanupHelper.Cleanup(working, export, zipParst, _settings.FolderSettings.TempFolder);
        }

        /// <summary>
        /// Export download export data to a CSV file at the selected location.
        /// </summary>
        /// <param name="csvFilePath">
        /// The CSV file path.
        /// </param>
        /// <param name="instances">
        /// The instances.
        /// </param>
        private void ExportDownloadExportInstancesToCsv(string csvFilePath, List<DownloadExportInstance> instances)
        {
            // This overwrites any existing file at the chosen path. StreamWriter defaults to UTF-8
            // without a byte order mark.
            using (StreamWriter writer = new StreamWriter(csvFilePath))
            {
                // Write CSV headers
                writer.WriteLine("Path,ProcessId,LastWriteTime,LastDownloadTime,LastDownloadUser,Size,CanDelete");

                // Write each download export data row
                foreach (var instance in instances)
                {
                    string path = EscapeCsv(instance.Path);

                    // A missing ProcessId becomes an empty field, so every row keeps seven
                    // columns.
                    string processIdString = instance.ProcessId.HasValue ? instance.ProcessId.Value.ToString() : "";
                    // A fixed format with invariant culture keeps timestamps the same on every
                    // machine: 24-hour and zero-padded, with no locale separators.
                    string lastWriteTimeString = instance.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                    string lastDownloadTimeString = instance.LastDownloadTime.HasValue ? instance.LastDownloadTime.Value.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) : "";
                    string user = EscapeCsv(instance.LastDownloadUser);
                    // bool.ToString gives "True" or "False". This fills the CanDelete column.
                    string isDelete = instance.IsDelete.ToString();

                    string sizeString = instance.Size.ToString();

                    // The field order must match the header line above. Only Path and
                    // LastDownloadUser are escaped.
                    writer.WriteLine($"{path},{processIdString},{lastWriteTimeString},{lastDownloadTimeString},{user},{sizeString},{isDelete}");
                }
            }
        }

        /// <summary>
        /// Export working folder data to a CSV file at the selected location.
        /// </summary>
        /// <param name="csvFilePath">
        /// The CSV file path.
        /// </param>
        /// <param name="instances">
        /// The instances.
        /// </param>
        private void ExportWorkingFolderInstancesToCsv(string csvFilePath, List<WorkingFolderInstance> instances)
        {
            using (StreamWriter writer = new StreamWriter(csvFilePath))
            {
                // Write CSV headers
                writer.WriteLine("Path,ProcessId,LastWriteTime,Size,CanDelete");

                // Write each work folder data row
                foreach (var instance in instances)
                {
                    string path = EscapeCsv(instance.Path);

                    string processIdString = instance.ProcessId.HasValue ? instance.ProcessId.Value.ToString() : "";
                    string lastWriteTimeString = instance.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                    string isDelete = instance.IsDelete.ToString();
                    string sizeString = instance.Size.ToString();

                    // The field order must match the five-column header written above.
                    writer.WriteLine($"{path},{processIdString},{lastWriteTimeString},{sizeString},{isDelete}");
                }
            }
        }

        /// <summary>
        /// Quote the value when it contains commas, quotes or line breaks so it stays a single CSV field.
        /// </summary>
        /// <param name="value">
        /// The value to escape.
        /// </param>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        private string EscapeCsv(string value)
        {
            // Null and empty both become an empty field, so a missing value never shifts the
            // columns.
            if (string.IsNullOrEmpty(value))
                return "";

            // If the value contains a comma, quote the whole value and escape internal quotes
            if (value.Contains(",") || value.Contains("\"") || value.Contains("\n") || value.Contains("\r"))
            {
                // Quotes are doubled before wrapping, otherwise the wrapping quotes would be
                // doubled too. For example, a,"b" becomes "a,""b""".
                value = value.Replace("\"", "\"\"");  // Escape any quotes inside the value
                value = $"\"{value}\"";  // Wrap the value in quotes
            }
            return value;
        }

        /// <summary>
        /// Send a message.
        /// </summary>
        /// <param name="message">
        /// The message.
        /// </param>
        private void SendMessage(ProgressMessage message)
        {
            // Only Error is routed to SendError. Every other progress type is shown as a plain
            // message.
            switch (message.Type)
            {
                case ProgressTypes.Error:
                    MessageHandler.SendError(message.Text);
                    break;
                default:
                    MessageHandler.SendMessage(message.Text);
                    break;
            }
        }
        #endregion

        #region Overrides
        /// <summary>
        /// The dispose.
        /// </summary>
        /// <param name="disposing">
        /// The disposing.
        /// </param>
        protected override void Dispose(bool disposing)
        {
            // The base class is disposed only on the disposing path.
            if (!disposing)
            {
                return;
            }

            base.Dispose(true);
        }
        #endregion
    }
}
