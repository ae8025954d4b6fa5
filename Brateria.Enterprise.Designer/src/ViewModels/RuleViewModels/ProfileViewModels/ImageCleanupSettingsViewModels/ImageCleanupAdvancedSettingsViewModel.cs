/*
 * Exposes a CleanupAdvancedSettings profile to the designer UI as separate bindable properties and
 * runs a one-file cleanup test with it. Every property reads from and writes straight into the
 * profile held in SelectedProfile and raises a change notification, so the profile is the only
 * state the properties share. Two numeric settings use their sign as an on/off flag, and the bool
 * and number views of each must stay in step. The test path validates the profile, shows a
 * progress window on its own thread, runs the engine's cleanup test on the calling thread and
 * opens the produced file with the shell.
 */
namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ImageCleanupSettingsViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using Common;
    using Common.Structures;
    using Common.UI.Gui;
    using Designer.Properties;
    using Brateria.Enterprise.Activities.Recognition.Engines;
    using Brateria.Enterprise.Activities.ImageCleanup.Settings;
    using Brateria.Enterprise.Activities.ImageCleanup.Settings.Filters.Abbyy;

    public class ImageCleanupAdvancedSettingsViewModel : SettingsProfileViewModel
    {
        public ImageCleanupAdvancedSettingsViewModel(Common.Settings.SettingsProfile selectedProfile, TreeViewItemViewModel parent)
            : base(selectedProfile, parent)
        {
        }

        /// <summary>
        /// The cast assumes the profile given to the constructor is a CleanupAdvancedSettings; with
        /// any other type, every property below throws InvalidCastException on read.
        /// </summary>
        public CleanupAdvancedSettings Settings
        {
            get => (CleanupAdvancedSettings)this.SelectedProfile;
            set { this.SelectedProfile = value; this.OnPropertyChanged(); }
        }

        public bool CorrectGeometricalDistortions
        {
            get => this.Settings.CorrectGeometricalDistortions;
            set { this.Settings.CorrectGeometricalDistortions = value; this.OnPropertyChanged(); }
        }

        public AdvancedCleanupOrientation CorrectOrientation
        {
            get => this.Settings.CorrectOrientation;
            set { this.Settings.CorrectOrientation = value; this.OnPropertyChanged(); }
        }

        public AdvancedCleanupBrightness EqualizeBrightness
        {
            get => this.Settings.EqualizeBrightness;
            set { this.Settings.EqualizeBrightness = value; this.OnPropertyChanged(); }
        }

        /// <summary>
        /// The on/off state lives in CorrectResolution itself: 0 or more means on, a negative value
        /// means off. The setter goes through CorrectResolutionDpi, so switching on always resets
        /// the DPI to 0, even when it was already on with, say, 300; switching off stores -1.
        /// </summary>
        public bool CorrectResolution
        {
            get => this.Settings.CorrectResolution >= 0;
            set
            {
                if (value == false)
                {
                    this.CorrectResolutionDpi = -1;
                }
                else
                {
                    this.CorrectResolutionDpi = 0;
                }

                this.OnPropertyChanged();
            }
        }

        public int CorrectResolutionDpi
        {
            // Clamps the off marker so the DPI field shows 0 rather than -1 while the feature is
            // disabled.
            get => Math.Max(this.Settings.CorrectResolution, 0);
            set
            {
                // Writes and notifies only on a real change, so storing 0 over an existing 0
                // raises nothing here; the CorrectResolution setter still raises its own
                // notification afterwards.
                if (this.Settings.CorrectResolution != value)
                {
                    this.Settings.CorrectResolution = value;
                    this.OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Same sign encoding as CorrectResolution: a RemoveGarbage value below 0 means off, so
        /// turning on stores 0 and turning off stores -1.
        /// </summary>
        public bool RemoveGarbage
        {
            get => this.Settings.RemoveGarbage >= 0;
            set
            {
                if (value == false)
                {
                    this.RemoveGarbageSize = -1;
                }
                else
                {
                    this.RemoveGarbageSize = 0;
                }

                this.OnPropertyChanged();
            }
        }

        public int RemoveGarbageSize
        {
            // Shows 0 while the feature is off; unlike CorrectResolutionDpi, the setter below
            // writes and notifies even when the value is unchanged.
            get => Math.Max(this.Settings.RemoveGarbage, 0);
            set { this.Settings.RemoveGarbage = value; this.OnPropertyChanged(); }
        }

        public bool RemoveMotionBlur
        {
            get => this.Settings.RemoveMotionBlur;
            set { this.Settings.RemoveMotionBlur = value; this.OnPropertyChanged(); }
        }

        public bool CropImage
        {
            get => this.Settings.CropImage;
            set { this.Settings.CropImage = value; this.OnPropertyChanged(); }
        }

        public bool DeskewImage
        {
            get => this.Settings.DeskewImage;
            set { this.Settings.DeskewImage = value; this.OnPropertyChanged(); }
        }

        public bool EnhanceLocalContrast
        {
            get => this.Settings.EnhanceLocalContrast;
            set { this.Settings.EnhanceLocalContrast = value; this.OnPropertyChanged(); }
        }

        public bool InvertImage
        {
            get => this.Settings.InvertImage;
            set { this.Settings.InvertImage = value; this.OnPropertyChanged(); }
        }

        public bool SmoothTexture
        {
            get => this.Settings.SmoothTexture;
            set { this.Settings.SmoothTexture = value; this.OnPropertyChanged(); }
        }

        public bool ConvertToBw
        {
            get => this.Settings.ConvertToBw.IsEnabled;
            set { this.Settings.ConvertToBw.IsEnabled = value; this.OnPropertyChanged(); }
        }

        /// <summary>
        /// Dithering counts only while black-and-white conversion is on: the getter reports false
        /// while ConvertToBw is off, and the setter then stores false, so ticking it before
        /// enabling conversion leaves it off. Turning ConvertToBw off does not clear a stored true,
        /// so it shows again once conversion is turned back on.
        /// </summary>
        public bool EnableDithering
        {
            get => this.ConvertToBw && this.Settings.ConvertToBw.EnableDithering;
            set { this.Settings.ConvertToBw.EnableDithering = value && this.ConvertToBw; this.OnPropertyChanged(); }
        }

        public bool RemoveObjects
        {
            get => this.Settings.RemoveObjects.IsEnabled;
            set { this.Settings.RemoveObjects.IsEnabled = value; this.OnPropertyChanged(); }
        }

        public CleanupRemoveObjectsColors RemoveObjectsColor
        {
            get => this.Settings.RemoveObjects.Color;
            set { this.Settings.RemoveObjects.Color = value; this.OnPropertyChanged(); }
        }

        public CleanupRemoveObjectsModes RemoveObjectsMode
        {
            get => this.Settings.RemoveObjects.Mode;
            set { this.Settings.RemoveObjects.Mode = value; this.OnPropertyChanged(); }
        }

        public bool RemoveNoise
        {
            get => this.Settings.NoiseRemoval.IsEnabled;
            set { this.Settings.NoiseRemoval.IsEnabled = value; this.OnPropertyChanged(); }
        }

        public CleanupNoiseModels RemoveNoiseModel
        {
            get => this.Settings.NoiseRemoval.NoiseModel;
            set { this.Settings.NoiseRemoval.NoiseModel = value; this.OnPropertyChanged(); }
        }

        public bool RemoveNoiseHasLargeCharacters
        {
            get => this.Settings.NoiseRemoval.HasLargeCharacters;
            set { this.Settings.NoiseRemoval.HasLargeCharacters = value; this.OnPropertyChanged(); }
        }

        /// <summary>
        /// Each of these lists is rebuilt from its enum by EnumHelper on every read, as pairs of
        /// strings.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> OrientationsList => EnumHelper.GetAllValuesAndDescriptions<AdvancedCleanupOrientation>();

        public IEnumerable<KeyValuePair<string, string>> EqualizeBrightnessList => EnumHelper.GetAllValuesAndDescriptions<AdvancedCleanupBrightness>();

        public IEnumerable<KeyValuePair<string, string>> NoiseModelsList => EnumHelper.GetAllValuesAndDescriptions<CleanupNoiseModels>();

        public IEnumerable<KeyValuePair<string, string>> RemoveObjectsColorsList => EnumHelper.GetAllValuesAndDescriptions<CleanupRemoveObjectsColors>();

        public IEnumerable<KeyValuePair<string, string>> RemoveObjectsModesList => EnumHelper.GetAllValuesAndDescriptions<CleanupRemoveObjectsModes>();

        /// <summary>
        /// Opens a file picker limited to JPEG, TIFF and PNG extensions, starting in the current
        /// test file's folder when that folder still exists; a cancelled dialog keeps the previous
        /// TestFileName.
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
        /// Runs synchronously on the caller's thread from start to finish, which is why the
        /// progress window gets a thread of its own to keep rendering while the engine works.
        /// </summary>
        protected override void ProcessTestFile()
        {
            try
            {
                // A new token source per run, disposed in finally; the engine receives its token,
                // and a cancellation thrown from it lands in the catch blocks below.
                this.cts = new CancellationTokenSource();

                // Progress<T> posts each report to the synchronization context captured here,
                // where it is forwarded through SendMessage.
                var progress = new Progress<ProgressMessage>(data => { this.SendMessage(data); });
                var stopwatch = new Stopwatch();
                stopwatch.Start();

                // validate profile
                var validationErrors = ((Common.Settings.SettingsProfile)this.Settings).Validate();
                // Only the first validation error is shown; returning here still runs the finally
                // block, which disposes the token source and clears IsBusy, and no progress window
                // has been opened yet.
                if (validationErrors.Count > 0)
                {
                    MessageHandler.SendPopupError(Resources.Message_Error_ProcessingFile_Title, validationErrors[0].ErrString);
                    return;
                }

                // start progress window
                var loadDialogWaitHandle = this._progressWindowWaitHandle = new AutoResetEvent(false);
                try
                {
                    // WPF windows need an STA thread with its own dispatcher; the background flag
                    // keeps this thread from holding the process open on exit.
                    var loadDialogThread = new Thread(this.ShowProgWindow);
                    loadDialogThread.SetApartmentState(ApartmentState.STA);
                    loadDialogThread.IsBackground = true;
                    loadDialogThread.Start();

                    // Wait until the ProgressDialog is initialized and visible
                    this._progressWindowWaitHandle.WaitOne();
                }
                finally
                {
                    // The handle is disposed once the wait returns; progWindow is used right
                    // after, so it must already be assigned by the time the handle is signalled.
                    if (loadDialogWaitHandle != null)
                    {
                        ((IDisposable)loadDialogWaitHandle).Dispose();
                    }
                }

                // update progress window
                this.progWindow.UpdateProgress("Performing cleanup ...", 0, 100);

                // perform cleanup test
                var abbyyEngine = new OcrEngineAbbyy(progress, 0, this.cts.Token);
                // Blocks until the engine returns the path of the result file produced for the
                // test image.
                var tmpfile = abbyyEngine.PerformCleanupTest(this.TestFileName, this.Settings);

                // close progress window
                this.progWindow.Dispatcher.Invoke((Action)(this.progWindow.Close));

                // open file in default viewer
                var startInfo = new ProcessStartInfo
                {
                    FileName = tmpfile,
                    UseShellExecute = true
                };
                // UseShellExecute hands the path to the shell, which opens it with the program
                // associated with its extension.
                System.Diagnostics.Process.Start(startInfo);

                // The elapsed time covers validation, the progress window and the engine run;
                // dividing by 1000f gives seconds with a fraction, so 2500 ms shows as 2.5.
                stopwatch.Stop();
                MessageHandler.SendPopupMessage(
                    Resources.Message_TestCompleted_Title,
                    string.Format(Resources.Message_RecognitionCompleted, stopwatch.ElapsedMilliseconds / 1000f));
            }
            catch (OperationCanceledException)
            {
                MessageHandler.SendMessage("Task cancelled");
                // The null-conditional covers failures thrown before progWindow was assigned;
                // closing goes through the window's dispatcher because the window belongs to the
                // other thread.
                this.progWindow?.Dispatcher.Invoke((Action)(this.progWindow.Close));
            }
            catch (AggregateException e)
            {
                this.progWindow?.Dispatcher.Invoke((Action)(this.progWindow.Close));
                // Only the first inner exception is checked to tell a cancellation from a real
                // error.
                if (e.InnerException is OperationCanceledException)
                {
                    MessageHandler.SendMessage("Task cancelled");
                }
                else
                {
                    MessageHandler.SendPopupError(Resources.Message_Error_ProcessingFile_Title, e.Message);
                }
            }
            catch (Exception e)
            {
                this.progWindow?.Dispatcher.Invoke((Action)(this.progWindow.Close));
                // Any other failure closes the window the same way and shows the exception message
                // under the recognition error title.
                MessageHandler.SendPopupError(Resources.Message_Error_RecognizingFile_Title, e.Message);
            }
            finally
            {
                // Runs on every exit path, including the early validation return.
                this.cts.Dispose();
                this.IsBusy = false;
            }
        }
    }
}
