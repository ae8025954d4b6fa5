/*
 * A view model that exposes a zone locator's settings to the designer UI, reading and writing them
 * straight through to the ZoneLocator held by the base class and raising change notifications. The
 * constructor builds grid headers and child view models for registration fields, fields and image
 * cleanup profile selection from that locator. The template file setting decides whether the
 * template designer command is enabled, and that command opens the template dialog or brings an
 * open one to the front. ProcessTestFile runs the locator on the test file, then fills
 * FieldResults from the locator's registration fields and fields and reports the elapsed time or
 * the error.
 */
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Activities.Routing.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.Properties;
using Brateria.Enterprise.Designer.ViewModels.Dialogs;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ProfileSelectViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ImageCleanupSettingsViewModels;
using Brateria.Enterprise.Designer.Views.Dialogs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels
{
    /// <summary>
    /// A row of string values; the constructor starts Values as an empty list so a new row can be
    /// filled without a null check.
    /// </summary>
    public class CEDataRow
    {
        public CEDataRow()
        {
            this.Values = new List<string>();
        }
        public List<string> Values { get; set; }
    }

    public class ZoneLocatorViewModel : BaseLocatorViewModel
    {
        #region Variables

        private ProfileStringSelectViewModel _imageCleanupSettingsVm;
        private RadObservableCollection<IZoneLocatorItem> _fieldResults;

        /// <summary>
        /// One header per locator field, built once in the constructor; fields added to the locator
        /// later are not reflected here.
        /// </summary>
        public List<GridHeader> GridHeaders;
        public DelegateCommand browseTemplateFileCommand;
        public DelegateCommand showTemplateDesignerCommand;

        #endregion

        public ZoneLocatorViewModel(BaseLocator locator) : base(locator)
        {
            GridHeaders = new List<GridHeader>();
            // The direct cast throws if the locator is not a ZoneLocator, so every later use of
            // the ZoneLocator property can assume a non-null value.
            foreach (var header in ((ZoneLocator) Locator).Fields)
            {
                GridHeaders.Add(new GridHeader(header.Name, "Value"));
            }

            RegFieldsVm = new LocatorZoneRegFieldsViewModel(this.ZoneLocator);
            FieldsVm = new LocatorZoneFieldsViewModel(this.ZoneLocator);
            // The selector starts from the locator's current ImageCleanupAdvancedSettings value
            // and offers the advanced cleanup profiles, receiving both the locator and this view
            // model.
            ImageCleanupSettingsVm = new ProfileStringSelectViewModel(Resources.ImageCleanUpView_Title,
                                                ProfilesCollection.ImageCleanupAdvancedSettingsProfiles,
                                                this.ZoneLocator.ImageCleanupAdvancedSettings,
                                                typeof(ImageCleanupAdvancedSettingsViewModel),
                                                this.ZoneLocator,
                                                this);
        }

        /// <summary>
        /// The as-cast yields null instead of throwing for other locator types; the constructor's
        /// direct cast has already ruled that out.
        /// </summary>
        public ZoneLocator ZoneLocator => Locator as ZoneLocator;

        public ProfileStringSelectViewModel ImageCleanupSettingsVm
        {
            get => _imageCleanupSettingsVm;
            set
            {
                _imageCleanupSettingsVm = value;
                OnPropertyChanged(nameof(ImageCleanupSettingsVm));
            }
        }

        public LocatorZoneRegFieldsViewModel RegFieldsVm { get; set; }

        public LocatorZoneFieldsViewModel FieldsVm { get; set; }

        /// <summary>
        /// Always Hidden, whatever the locator's settings.
        /// </summary>
        public Visibility UseExistingRecogFilesVisibility => Visibility.Hidden;

        public string TemplateFile
        {
            get
            {
                return this.ZoneLocator.TemplateFile;
            }
            set
            {
                // Writes and notifies only on a real change; InvalidateCanExecute makes the
                // designer command recheck whether the new path resolves to an existing file.
                if (this.ZoneLocator.TemplateFile != value)
                {
                    this.ZoneLocator.TemplateFile = value;
                    OnPropertyChanged(nameof(TemplateFile));
                    ShowTemplateDesignerCommand.InvalidateCanExecute();
                }
            }
        }

        public bool IsZoneMarkingOnly
        {
            get
            {
                return this.ZoneLocator.IsZoneMarkingOnly;
            }
            set
            {
                if (this.ZoneLocator.IsZoneMarkingOnly != value)
                {
                    this.ZoneLocator.IsZoneMarkingOnly = value;
                    OnPropertyChanged(nameof(IsZoneMarkingOnly));
                    // ProcessVisibility is derived from this flag, so its binding must be told to
                    // refresh as well.
                    OnPropertyChanged(nameof(ProcessVisibility));
                }
            }
        }

        public Visibility ProcessVisibility
        {
            get
            {

                // Hidden keeps the element's layout space, unlike Collapsed.
                if (!IsZoneMarkingOnly)
                    return Visibility.Visible;

                return Visibility.Hidden;
            }
        }

        /// <summary>
        ///     Gets or sets the searchable pages.
        /// </summary>
        /// <value>The searchable pages.</value>
        public string SearchablePages
        {
            get => ZoneLocator.Region.SearchablePages;
            set
            {
                // The value is stored on the locator's Region, not on the locator itself.
                if (value != ZoneLocator.Region.SearchablePages)
                {
                    ZoneLocator.Region.SearchablePages = value;
                    OnPropertyChanged(nameof(SearchablePages));
                }
            }
        }

        public RadObservableCollection<IZoneLocatorItem> FieldResults
        {
            get
            {
                // Created on first access and reused afterwards, so bindings and ProcessTestFile
                // share one instance.
                if (_fieldResults == null)
                {
                    _fieldResults = new RadObservableCollection<IZoneLocatorItem>();
                }

                return _fieldResults;
            }
        }

        /// <summary>
        ///     Gets or sets the quality of the validation export.
        /// </summary>
        /// <value>The quality of the validation export.</value>
        public ValidationExportQualities ExportQuality
        {
            get
            {
                return this.ZoneLocator.ValidationExportQuality;
            }
            set
            {
                // Unlike the other setters, this one raises the notification even when the value
                // is unchanged.
                this.ZoneLocator.ValidationExportQuality = value;
                OnPropertyChanged(nameof(ExportQuality));
            }
        }

        /// <summary>
        ///     Gets the list of validation export qualities.
        /// </summary>
        /// <value>The export quality list.</value>
        public IEnumerable<KeyValuePair<string, string>> ExportQualityList
        {
            get
            {
                // Builds a fresh sequence of value and description pairs for the enum on each
                // read.
                return EnumHelper.GetAllValuesAndDescriptions<ValidationExportQualities>();
            }
        }

        public DelegateCommand BrowseTemplateFileCommand
        {
            get
            {
                if (browseTemplateFileCommand == null)
                {
                    // The command is always executable.
                    browseTemplateFileCommand = new DelegateCommand((p) => this.BrowseTemplateFile(),
                                                                    (p) => true);
                }
                return browseTemplateFileCommand;
            }
        }

        public DelegateCommand ShowTemplateDesignerCommand
        {
            get
            {
                if (showTemplateDesignerCommand == null)
                {
                    // Enabled only when TemplateFile is not blank and its path, resolved against
                    // the locator's project, exists; a blank value or a missing file disables it.
                    showTemplateDesignerCommand = new DelegateCommand((p) => this.ShowTemplateDesigner(),
                                                                    (p) => !(string.IsNullOrWhiteSpace(TemplateFile) || !File.Exists(ProjectsCollection.ParseRelativePath(TemplateFile, ZoneLocator.ProjectId))));
                }
                return showTemplateDesignerCommand;
            }
        }

        private void BrowseTemplateFile()
        {
            // The filter limits the dialog to jpg, jpeg, tif and tiff files.
            var tBrowse = new BrowseHandler { DefaultFilter = "Image Files (*.jpg *.tif)|*.jpg;*.jpeg;*.tif;*.tiff" };

            string folderPath = ProjectsCollection.ParseRelativePath(TemplateFile, ZoneLocator.ProjectId);
            // Starts the dialog in the current template's folder when that folder exists;
            // otherwise the handler's default directory is used.
            if (!string.IsNullOrWhiteSpace(folderPath) && Directory.Exists(Path.GetDirectoryName(folderPath)))
            {
                tBrowse.InitialDirectory = new DirectoryInfo(Path.GetDirectoryName(folderPath)).FullName;
            }

            if (tBrowse.OpenFileDialog())
            {
                // Assigning through the property raises the notification and rechecks the designer
                // command.
                TemplateFile = tBrowse.SelectedLocation;
            }
        }

        public void ShowTemplateDesigner()
        {
            // The dialog view model is built before the window lookup, so it goes unused when an
            // open window is activated instead.
            string pathOfTemplateFile = ProjectsCollection.ParseRelativePath(TemplateFile, ZoneLocator.ProjectId);
            var dlgVm = new ZoneLocatorTemplateDialogViewModel(ZoneLocator, pathOfTemplateFile);

            WindowCollection Wnds = Application.Current.Windows;
            // A window titled "Template Editor" that is already open is brought to the front
            // rather than opening a second dialog.
            Window w = Wnds.OfType<Window>().FirstOrDefault(w => w.Title.Equals("Template Editor"));
            if (w == null)
            {
                var dlg = new ZoneLocatorTemplateDialog();
                dlg.DataContext = dlgVm;
                // The owner is the first window in the application's window collection.
                dlg.Owner = (ContentControl)Application.Current.Windows[0];
                // Width is 80% of the primary screen capped at 800, e.g. 1920 gives 1536 and is
                // capped to 800, 900 gives 720; height is 80% with no cap.
                dlg.Width = Math.Min(SystemParameters.PrimaryScreenWidth * 0.8, 800);
                dlg.Height = SystemParameters.PrimaryScreenHeight * 0.8;
                // ShowDialog blocks until the dialog is closed; the Top check below runs after
                // that.
                dlg.ShowDialog();

                if (dlg.Top < 30)
                {
                    dlg.Top = 30;
                }
            }
            else
            {
                w.Activate();
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The base class is disposed only on the disposing path; a finalizer call does nothing
            // here.
            if (disposing)
            {
                // Call the parents dispose method to dispose the inherited items
                base.Dispose(true);
            }
        }

        /// <summary>
        /// Created lazily on first access and reused, like FieldResults.
        /// </summary>
        public RadObservableCollection<CEDataRow> DataRows
        {
            get
            {
                if (_dataRows == null)
                {
                    _dataRows = new RadObservableCollection<CEDataRow>();
                }

                return _dataRows;
            }
        }

        private RadObservableCollection<CEDataRow> _dataRows;
        /// <summary>
        /// Processes <see cref="TestFileName"/>.
        /// </summary>
        protected override void ProcessTestFile()
        {
            // A new token source per run, disposed in the finally block whether the run succeeds
            // or fails.
            var cancelSource = new CancellationTokenSource();
            try
            {
                // Each progress report from the locator is forwarded to SendMessage.
                var progress = new ConsoleProgress<ProgressMessage>(
                        data => this.SendMessage(data)
                    );
                System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();

                // The document is named by the test file's name and points at its full path.
                var doc = new WorkflowDocument(Path.GetFileName(TestFileName), TestFileName);
                sw.Start();
                InitializeProgressWindow(true, $"Executing locator ...");

                // Runs the locator on this one document; the results are then read back from the
                // locator's RegistrationFields and Fields.
                Locator.Execute(null, new List<WorkflowDocument> { doc }, 0, progress, cancelSource.Token, false, @".*", null, false);
                // The progress window belongs to the UI thread, so it is closed through its
                // Dispatcher.
                progWindow.Dispatcher.Invoke(() => progWindow.Close());
                sw.Stop();
                // Cleared first so repeated tests don't pile up results; registration fields are
                // added before fields, and each registration field must implement IZoneLocatorItem
                // or the cast throws.
                FieldResults.Clear();
                foreach (var item in this.ZoneLocator.RegistrationFields)
                {
                    this.FieldResults.Add((IZoneLocatorItem)item);
                }
                foreach (var item in this.ZoneLocator.Fields)
                {
                    this.FieldResults.Add(item);
                }
                // Milliseconds divided by 1000F give seconds with a fraction, e.g. 2500 ms shows
                // as 2.5.
                MessageHandler.SendPopupMessage($"{Resources.Message_TestCompleted_Title}", $"{String.Format(Resources.Message_TestCompleted, sw.ElapsedMilliseconds / 1000F)}");
            }
            catch (AggregateException ex)
            {
                // The null-conditional covers a failure before the progress window was created.
                progWindow?.Dispatcher.Invoke(() => progWindow.Close());
                // Treated as a cancellation if any inner exception is an
                // OperationCanceledException; otherwise only the first inner exception's message
                // is shown.
                if (ex.InnerExceptions.Any(p => p is OperationCanceledException))
                {
                    MessageHandler.SendMessage("Task cancelled");
                }
                else
                {
                    MessageHandler.SendPopupError($"{Resources.Message_Error_ProcessingFile_Title}", ex.InnerException.Message);
                }
            }
            catch (OperationCanceledException)
            {
                progWindow?.Dispatcher.Invoke(() => progWindow.Close());
                MessageHandler.SendMessage("Task cancelled");
            }
            catch (Exception ex)
            {
                progWindow?.Dispatcher.Invoke(() => progWindow.Close());
                MessageHandler.SendPopupError($"{Resources.Message_Error_ProcessingFile_Title}", ex.Message);
            }
            finally
            {
                cancelSource.Dispose();
                // IsBusy is cleared on every outcome, including errors and cancellation.
                IsBusy = false;
            }
        }
    }
}
