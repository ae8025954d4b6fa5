/*
 * Exposes a CleanupSettings profile to the designer UI as bindable properties, lets the user edit
 * the settings of a predefined process in a modal dialog, and runs a one-file cleanup test.
 * Property setters write straight into the profile held in SelectedProfile and raise change
 * notifications, and three bool properties act as views of the single CleanupProcess value. The
 * edit command is enabled only when the current predefined process has settings, and its state is
 * recomputed whenever the process type changes. The test runs ImageCleaner on a thread-pool
 * thread, reports the elapsed time, then opens the output file with the shell.
 */
namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ImageCleanupSettingsViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using Common;
    using Common.Interfaces;
    using Common.Settings;
    using Common.Structures;
    using Common.UI.Gui;
    using Designer.Properties;
    using Brateria.Enterprise.Activities.ImageCleanup.Settings.Filters;
    using Brateria.Enterprise.Activities.ImageCleanup.Settings.Filters.Predefined;
    using Brateria.Enterprise.Activities.ImageCleanup.Settings;
    using Brateria.Enterprise.Activities.ImageCleanup;
    using Telerik.Windows.Controls;
    using Views.Dialogs;
    using ViewModels.Dialogs;

    public class ImageCleanupSettingsViewModel : SettingsProfileViewModel
    {
        /// <summary>
        /// Created on first access of EditPredefinedProcessCommand and reused for the life of the
        /// view model.
        /// </summary>
        private DelegateCommand _editPredefinedProcessCommand;

        public ImageCleanupSettingsViewModel(Common.Settings.SettingsProfile selectedProfile, TreeViewItemViewModel parent)
            : base(selectedProfile, parent)
        {
            // Fixed choices offered for rotation; the Rotation property itself stores any int it
            // is given.
            this.RotationList = [0, 90, 180, 270];
        }

        public CleanupSettings Settings
        {
            // The cast assumes the profile given to the constructor is a CleanupSettings; any
            // other type makes every property below throw InvalidCastException on read.
            get => (CleanupSettings)this.SelectedProfile;
            set { this.SelectedProfile = value; this.OnPropertyChanged(); }
        }

        public ImageColorModes ImageColorMode
        {
            get => this.Settings.ImageColorMode;
            set { this.Settings.ImageColorMode = value; this.OnPropertyChanged(); }
        }

        public MonoConversionModes MonoConversionMode
        {
            get => this.Settings.ConvertMonoSettings.MonoConversionMode;
            set { this.Settings.ConvertMonoSettings.MonoConversionMode = value; this.OnPropertyChanged(); }
        }

        public PredefinedProcessTypes PredefinedProcessType
        {
            get => this.Settings.PredefinedProcessType;
            set
            {
                // Notifies under the name "PredefinedProcess" rather than this property's own
                // name, and asks the edit command to re-query CanExecute so its enabled state
                // follows the newly selected type.
                if (this.Settings.PredefinedProcessType != value)
                {
                    this.Settings.PredefinedProcessType = value;
                    this.OnPropertyChanged("PredefinedProcess");
                    this.EditPredefinedProcessCommand.InvalidateCanExecute();
                }
            }
        }

        /// <summary>
        /// This and the next two properties are three views of Settings.CleanupProcess: setting
        /// true selects that mode, setting false changes nothing, and all three names are raised so
        /// each binding re-reads the one stored value. Choosing CommandLine while Internal is
        /// selected therefore makes IsCleanupProcessInternal read false.
        /// </summary>
        public bool IsCleanupProcessInternal
        {
            get => this.Settings.CleanupProcess == CleanupProcess.Internal;
            set
            {
                if (value)
                {
                    this.Settings.CleanupProcess = CleanupProcess.Internal;
                }

                this.OnPropertyChanged(nameof(this.IsCleanupProcessCmdLine));
                this.OnPropertyChanged(nameof(this.IsCleanupProcessInternal));
                this.OnPropertyChanged(nameof(this.IsCleanupProcessPredefined));
            }
        }

        public bool IsCleanupProcessPredefined
        {
            get => this.Settings.CleanupProcess == CleanupProcess.Predefined;
            set
            {
                if (value)
                {
                    this.Settings.CleanupProcess = CleanupProcess.Predefined;
                }

                this.OnPropertyChanged(nameof(this.IsCleanupProcessCmdLine));
                this.OnPropertyChanged(nameof(this.IsCleanupProcessInternal));
                this.OnPropertyChanged(nameof(this.IsCleanupProcessPredefined));
            }
        }

        public bool IsCleanupProcessCmdLine
        {
            get => this.Settings.CleanupProcess == CleanupProcess.CommandLine;
            set
            {
                if (value)
                {
                    this.Settings.CleanupProcess = CleanupProcess.CommandLine;
                }

                this.OnPropertyChanged(nameof(this.IsCleanupProcessCmdLine));
                this.OnPropertyChanged(nameof(this.IsCleanupProcessInternal));
                this.OnPropertyChanged(nameof(this.IsCleanupProcessPredefined));
            }
        }

        /// <summary>
        /// The resampling and density limits are stored as given; nothing here keeps a lower limit
        /// below its upper limit.
        /// </summary>
        public int ResampleDpiLowerLimit
        {
            get => this.Settings.ResampleDpiLowerLimit;
            set { this.Settings.ResampleDpiLowerLimit = value; this.OnPropertyChanged(); }
        }

        public int ResampleDpiUpperLimit
        {
            get => this.Settings.ResampleDpiUpperLimit;
            set { this.Settings.ResampleDpiUpperLimit = value; this.OnPropertyChanged(); }
        }

        public int DensityDpiLowerLimit
        {
            get => this.Settings.DensityDpiLowerLimit;
            set { this.Settings.DensityDpiLowerLimit = value; this.OnPropertyChanged(); }
        }

        public int DensityDpiUpperLimit
        {
            get => this.Settings.DensityDpiUpperLimit;
            set { this.Settings.DensityDpiUpperLimit = value; this.OnPropertyChanged(); }
        }

        public int Rotation
        {
            get => this.Settings.Rotation;
            set { this.Settings.Rotation = value; this.OnPropertyChanged(); }
        }

        public int RescalePerc
        {
            get => this.Settings.RescalePerc;
            set { this.Settings.RescalePerc = value; this.OnPropertyChanged(); }
        }

        public int RescaleMaxWidth
        {
            get => this.Settings.RescaleMaxWidth;
            set { this.Settings.RescaleMaxWidth = value; this.OnPropertyChanged(); }
        }

        public int RescaleMaxHeight
        {
            get => this.Settings.RescaleMaxHeight;
            set { this.Settings.RescaleMaxHeight = value; this.OnPropertyChanged(); }
        }

        public string CmdLineFileName
        {
            get => this.Settings.CmdLineFileName;
            set { this.Settings.CmdLineFileName = value; this.OnPropertyChanged(); }
        }

        public string CmdLineArgs
        {
            get => this.Settings.CmdLineArgs;
            set { this.Settings.CmdLineArgs = value; this.OnPropertyChanged(); }
        }

        public bool BlackBorderRemoval
        {
            get => this.Settings.BlackBorderRemoval.IsEnabled;
            set { this.Settings.BlackBorderRemoval.IsEnabled = value; this.OnPropertyChanged(); }
        }

        public bool Deshade
        {
            get => this.Settings.Deshade.IsEnabled;
            set { this.Settings.Deshade.IsEnabled = value; this.OnPropertyChanged(); }
        }

        public bool Deskew
        {
            get => this.Settings.Deskew.IsEnabled;
            set { this.Settings.Deskew.IsEnabled = value; this.OnPropertyChanged(); }
        }

        public bool Despeckle
        {
            get => this.Settings.Despeckle.IsEnabled;
            set { this.Settings.Despeckle.IsEnabled = value; this.OnPropertyChanged(); }
        }

        public bool HorizontalLineRemoval
        {
            get => this.Settings.HorLineRemoval.IsEnabled;
            set { this.Settings.HorLineRemoval.IsEnabled = value; this.OnPropertyChanged(); }
        }

        public bool StreakRemoval
        {
            get => this.Settings.StreakRemoval.IsEnabled;
            set { this.Settings.StreakRemoval.IsEnabled = value; this.OnPropertyChanged(); }
        }

        public bool VerticalLineRemoval
        {
            get => this.Settings.VertLineRemoval.IsEnabled;
            set { this.Settings.VertLineRemoval.IsEnabled = value; this.OnPropertyChanged(); }
        }

        public IEnumerable<KeyValuePair<string, string>> ImageColorModesList => EnumHelper.GetAllValuesAndDescriptions<ImageColorModes>();

        /// <summary>
        /// Only these two conversion modes are offered, each with its enum name as both key and
        /// display text instead of EnumHelper descriptions; the set is rebuilt on every read.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> MonoConversionModesList => new HashSet<KeyValuePair<string, string>> {
            new(MonoConversionModes.Treshold.ToString(), MonoConversionModes.Treshold.ToString()),
            new(MonoConversionModes.QuantizeDither.ToString(), MonoConversionModes.QuantizeDither.ToString())
        };

        public IEnumerable<KeyValuePair<string, string>> PredefinedProcessTypesList => EnumHelper.GetAllValuesAndDescriptions<PredefinedProcessTypes>();

        public List<int> RotationList { get; set; }

        public DelegateCommand EditPredefinedProcessCommand
        {
            get
            {
                // The lambda passed second is the CanExecute check: false while PredefinedProcess
                // is null or reports no settings, so the editor cannot open on an empty process.
                this._editPredefinedProcessCommand ??= new DelegateCommand(
                    (p) => { this.EditPredefinedProcess(); },
                    (p) => this.Settings.PredefinedProcess != null && this.Settings.PredefinedProcess.HasSettings);

                return this._editPredefinedProcessCommand;
            }
        }

        /// <summary>
        /// Hands the dialog the result of ObjectCopier.Clone rather than the stored process, and
        /// writes the dialog's settings back to the profile only when the dialog is accepted.
        /// </summary>
        private void EditPredefinedProcess()
        {
            PredefProcessViewModel viewModel = null;
            PredefinedProcess processSettings = ObjectCopier.Clone(this.Settings.PredefinedProcess);

            switch (this.PredefinedProcessType)
            {
                // None has nothing to edit, so viewModel stays null and the method returns before
                // any dialog is built.
                case PredefinedProcessTypes.None:
                    break;

                case PredefinedProcessTypes.LZW_Contrast:
                    viewModel = new PredefLzwContrastViewModel(processSettings);
                    break;

                // Any type without a case here throws, so a new PredefinedProcessTypes value needs
                // its own view model case.
                default:
                    throw new Exception($"Unhandled PredefinedProcessType: {this.PredefinedProcessType}");
            }

            if (viewModel == null)
            {
                return;
            }

            var dialog = new PredefProcessDialog();
            var dialogViewModel = new PredefProcessDialogViewModel(viewModel);
            dialog.DataContext = dialogViewModel;

            // The application's first window owns the dialog; this expects at least one window to
            // be open.
            dialog.Owner = System.Windows.Application.Current.Windows[0];
            dialog.ShowDialog();

            // DialogResult is a nullable bool; closing without setting it leaves it null, which is
            // treated as not accepted.
            if (dialog.DialogResult == true)
            {
                this.Settings.PredefinedProcess = viewModel.Settings;
            }
        }

        /// <summary>
        /// Opens a file picker limited to JPEG, TIFF and PNG extensions, starting in the current
        /// test file's folder when it exists; a cancelled dialog keeps the previous TestFileName.
        /// </summary>
        protected override void BrowseTestFile()
        {
            var browseHandler = new BrowseHandler()
            {
                DefaultFilter = "Image Files (*.jpg *.tif *.png)|*.jpg;*.jpeg;*.tif;*.tiff;*.png"
            };
            if (!string.IsNullOrWhiteSpace(this.TestFileName) && Directory.Exists(Path.GetDirectoryName(this.TestFileName)))
            {
                browseHandler.InitialDirectory = Path.GetDirectoryName(this.TestFileName);
            }

            if (browseHandler.OpenFileDialog() == true)
            {
                this.TestFileName = browseHandler.SelectedLocation;
            }
        }

        /// <summary>
        /// Being async void, callers cannot await it or observe its exceptions, so every failure
        /// has to be handled inside; the calling thread is freed while the cleanup runs on the
        /// thread pool.
        /// </summary>
        protected override async void ProcessTestFile()
        {
            try
            {
                this.cts = new CancellationTokenSource();

                var progress = new Progress<ProgressMessage>(data => { this.SendMessage(data); });
                var stopwatch = new Stopwatch();
                stopwatch.Start();

                // IsBusy is set before the work starts and cleared both inside the task and again
                // in finally.
                this.IsBusy = true;

                // Assigned inside the lambda and read only after the await, when the task has
                // already finished.
                string destFile = "";

                // Passing the token to Task.Run means a cancellation before the task starts ends
                // it without running the lambda; awaiting rethrows that as an
                // OperationCanceledException, which the first catch handles.
                await Task.Run(() =>
                {
                    ImageCleaner imageCleaner = new ImageCleaner(progress, 0, this.cts.Token);
                    // The cleaner takes a list of files and returns output paths; only the first
                    // is used for the single test file, and First throws InvalidOperationException
                    // when none comes back, which the last catch reports.
                    destFile = imageCleaner.PerformCleanup(new List<string> { this.TestFileName }, this.Settings).First();
                    // Runs on the thread-pool thread, so IsBusy is cleared before the popup and
                    // the shell launch below.
                    this.IsBusy = false;
                }, this.cts.Token);

                stopwatch.Stop();
                // Here the completion popup comes before the output file is opened; the time is in
                // seconds with a fraction, so 1250 ms shows as 1.25.
                MessageHandler.SendPopupMessage(
                    Resources.Message_ProcessingFileComplete_Title,
                    string.Format(Resources.Message_ProcessingFileComplete, stopwatch.ElapsedMilliseconds / 1000f));

                var startInfo = new ProcessStartInfo
                {
                    FileName = destFile,
                    UseShellExecute = true
                };
                // The shell opens the cleaned file with the program associated with its extension.
                System.Diagnostics.Process.Start(startInfo);
            }
            catch (OperationCanceledException)
            {
                MessageHandler.SendMessage("Task cancelled");
            }
            catch (AggregateException e)
            {
                // Only the first inner exception is checked to tell a cancellation from a real
                // error.
                if (e.InnerException is OperationCanceledException)
                {
                     MessageHandler.SendMessage("Task cancelled");
                }
                else
                {
                    MessageHandler.SendPopupError(Resources.Message_Error_CleanupFile_Title, e.Message);
                }
            }
            catch (Exception e)
            {
                // Every other failure, including an empty result list, shows the exception message
                // under the cleanup error title.
                MessageHandler.SendPopupError(Resources.Message_Error_CleanupFile_Title, e.Message);
            }
            finally
            {
                // Runs on every exit path, disposing this run's token source and clearing IsBusy
                // even when the task failed before reaching its own reset.
                this.cts.Dispose();
                this.IsBusy = false;
            }
        }
    }
}
