/*
 * Edits a barcode recognition profile by treating SelectedProfile as BarcodeSettings and exposing
 * its engine type, rotation flags and quality. Changing the engine type calls RefreshEngine, which
 * replaces the engine sub view model and the image cleanup picker and shows or hides the region
 * coordinates to match the engine. ProcessTestFile validates the profile, runs barcode recognition
 * on TestFileName and reports the timing and the found barcodes through MessageHandler. It creates
 * a fresh cancellation source for each run and disposes it when the run ends.
 */
using Brateria.Enterprise.Activities.Recognition.Settings;
using Brateria.Enterprise.Activities.Recognition.Settings.Engines;

using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.Properties;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ProfileSelectViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ImageCleanupSettingsViewModels;


using Brateria.Enterprise.Core.Settings;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.RecognitionSettingsViewModels.BarcodeSettingsViewModels
{
    public class BarcodeSettingsViewModel : RecognitionSettingsViewModel
    {
        /// <summary>
        /// Backing field of EngineVm; null until RefreshEngine finds a matching engine type.
        /// </summary>
        private BarcodeEngineBaseViewModel _engineVm;

        public BarcodeSettingsViewModel(SettingsProfile selectedProfile, TreeViewItemViewModel parent) :
            base(selectedProfile, parent)
        {
        }

        #region Public properties

        /// <summary>
        /// A cast view of SelectedProfile; a profile that is not BarcodeSettings makes every
        /// property here throw InvalidCastException.
        /// </summary>
        public Brateria.Enterprise.Activities.Recognition.Settings.BarcodeSettings Settings
        {
            get { return (Brateria.Enterprise.Activities.Recognition.Settings.BarcodeSettings)SelectedProfile; }
            set
            {
                SelectedProfile = value;
                this.OnPropertyChanged(nameof(Settings));
            }
        }

        public IEnumerable<KeyValuePair<string, string>> EngineTypesList
        {
            get { return EnumHelper.GetAllValuesAndDescriptions<BarcodeEngineTypes>(); }
        }

        /// <summary>
        /// The type is stored before RefreshEngine runs, because RefreshEngine reads
        /// Settings.BarcodeEngineType to choose which engine view model to build.
        /// </summary>
        public BarcodeEngineTypes SelectedEngineType
        {
            get { return Settings.BarcodeEngineType; }
            set
            {
                if (Settings.BarcodeEngineType != value)
                {
                    Settings.BarcodeEngineType = value;
                    this.OnPropertyChanged(nameof(SelectedEngineType));

                    RefreshEngine();
                }
            }
        }

        /// <summary>
        /// This and the three rotation flags below each notify only when the stored value changes.
        /// </summary>
        public bool IsRotate0
        {
            get { return Settings.IsRotate0; }
            set
            {
                if (Settings.IsRotate0 != value)
                {
                    Settings.IsRotate0 = value;
                    this.OnPropertyChanged(nameof(IsRotate0));
                }
            }
        }

        public bool IsRotate90
        {
            get { return Settings.IsRotate90; }
            set
            {
                if (Settings.IsRotate90 != value)
                {
                    Settings.IsRotate90 = value;
                    this.OnPropertyChanged(nameof(IsRotate90));
                }
            }
        }

        public bool IsRotate180
        {
            get { return Settings.IsRotate180; }
            set
            {
                if (Settings.IsRotate180 != value)
                {
                    Settings.IsRotate180 = value;
                    this.OnPropertyChanged(nameof(IsRotate180));
                }
            }
        }

        public bool IsRotate270
        {
            get { return Settings.IsRotate270; }
            set
            {
                if (Settings.IsRotate270 != value)
                {
                    Settings.IsRotate270 = value;
                    this.OnPropertyChanged(nameof(IsRotate270));
                }
            }
        }


        public IEnumerable<KeyValuePair<string, string>> BarcodeQualityList
        {
            get { return EnumHelper.GetAllValuesAndDescriptions<BarcodeQualities>(); }
        }

        public BarcodeQualities BarcodeQuality
        {
            get { return Settings.BarcodeQuality; }
            set
            {
                if (Settings.BarcodeQuality != value)
                {
                    Settings.BarcodeQuality = value;
                    this.OnPropertyChanged(nameof(BarcodeQuality));
                }
            }
        }

        #endregion Public properties

        /// <summary>
        /// ABBYY pairs with the advanced image cleanup profiles and hidden region coordinates, and
        /// Aspose with the basic ones and visible coordinates. The engine settings are passed with
        /// `as`, so settings of the wrong engine class reach the new view model as null.
        /// </summary>
        public override void RefreshEngine()
        {
            // Cleared first so that an engine type matching neither branch leaves no stale engine
            // view model behind.
            EngineVm = null;

            if (Settings.BarcodeEngineType == BarcodeEngineTypes.AsposeBarCodeReader)
            {
                this.ImageCleanupSettingsVm = new ProfileStringSelectViewModel(Resources.ImageCleanUpView_Title, ProfilesCollection.ImageCleanupSettingsProfiles,
                    (SelectedProfile as BaseRecognitionSettings).ImageCleanupSettings, typeof(ImageCleanupSettingsViewModel), SelectedProfile, this);

                EngineVm = new BarcodeEngineAsposeViewModel(Settings.BarcodeEngineSettings as BarcodeEngineAsposeSettings, this);

                this.RegionVm.RegionCoordsVisibility = System.Windows.Visibility.Visible;
            }

            if (Settings.BarcodeEngineType == BarcodeEngineTypes.AbbyyReader)
            {
                this.ImageCleanupSettingsVm = new ProfileStringSelectViewModel(Resources.ImageCleanUpView_Title, ProfilesCollection.ImageCleanupAdvancedSettingsProfiles,
                    (SelectedProfile as BaseRecognitionSettings).ImageCleanupAdvancedSettings, typeof(ImageCleanupAdvancedSettingsViewModel), SelectedProfile, this);

                EngineVm = new BarcodeEngineAbbyyViewModel(Settings.BarcodeEngineSettings as BarcodeEngineAbbyySettings, this);

                this.RegionVm.RegionCoordsVisibility = System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Notifies only when the reference changes, so RefreshEngine's reset to null followed by a
        /// new instance raises two notifications.
        /// </summary>
        public BarcodeEngineBaseViewModel EngineVm
        {
            get { return _engineVm; }
            set
            {
                if (_engineVm != value)
                {
                    _engineVm = value;
                    this.OnPropertyChanged(nameof(EngineVm));
                }
            }
        }

        /// <summary>
        /// Because this is async void, no exception can reach the caller; the catch blocks below
        /// are the only place errors are reported.
        /// </summary>
        protected override async void ProcessTestFile()
        {
            try
            {
                // A new source is created for every run, and the finally block disposes it on
                // every exit path, including the validation return.
                cts = new CancellationTokenSource();

                // Progress<T> posts reports to the synchronization context captured here, so
                // SendMessage runs on the thread that started the test.
                Progress<ProgressMessage> progress = new Progress<ProgressMessage>(data => { SendMessage(data); });
                var timer = new Stopwatch();
                timer.Start();

                // Only the first validation hit is shown, and recognition does not start while any
                // hit remains.
                var hits = Settings.Validate(null);
                if (hits.Count > 0)
                {
                    MessageHandler.SendPopupError(Resources.Message_Error_ProcessingFile_Title, hits[0].ErrString);
                    return;
                }
                List<OcrResult> ocrResults = null;

                // ABBYY recognition runs synchronously on the calling thread behind a progress
                // window and also receives a WorkflowDocument built from the file name and a
                // Medium for the file.
                if (Settings.BarcodeEngineType == BarcodeEngineTypes.AbbyyReader)
                {
                    InitializeProgressWindow(true, "Executing recognition ...");

                    Brateria.Enterprise.Activities.Recognition.Recognizer processor = new Brateria.Enterprise.Activities.Recognition.Recognizer(progress, 0, cts.Token);

                    ocrResults = processor.PerformBarcode(TestFileName, Settings, null, null, new WorkflowDocument(Path.GetFileName(TestFileName), new Medium(TestFileName)));
                    this.progWindow.Dispatcher.Invoke(() => { this.progWindow.Close(); });
                }
                else
                {
                    // Other engines run on the thread pool; the task works on the object returned
                    // by ObjectCopier.Clone, with IsDefault set to false, rather than on Settings
                    // itself.
                    IsBusy = true;
                    await Task.Run(() =>
                    {
                        Brateria.Enterprise.Activities.Recognition.Recognizer processor = new Brateria.Enterprise.Activities.Recognition.Recognizer(progress, 0, cts.Token);
                        var settings = ObjectCopier.Clone<BarcodeSettings>(Settings);
                        settings.IsDefault = false;

                        ocrResults = processor.PerformBarcode(TestFileName, settings);
                        // IsBusy is cleared here once recognition returns and again in finally, so
                        // it is also reset when the task throws.
                        IsBusy = false;
                    }, cts.Token);
                }
                timer.Stop();

                // The elapsed time is shown in seconds; for example, 2350 ms is shown as 2.35.
                MessageHandler.SendPopupMessage(Resources.Message_TestCompleted_Title, string.Format(Resources.Message_RecognitionCompleted, timer.ElapsedMilliseconds / 1000f));

                // The page count comes from the first result, but the words come from the first
                // result whose ResultType is Barcode. If no result has that type, First throws
                // InvalidOperationException, which the general catch reports. Two pages produce
                // the headers "Page 1" and "Page 2".
                if (ocrResults.Count() > 0)
                {
                    StringBuilder resultString = new StringBuilder();
                    for (int i = 0; i < ocrResults[0].Pages.Count; i++)
                    {
                        resultString.AppendLine($"=========== Page {i + 1} ===========");
                        resultString.AppendLine();
                        foreach (var hit in ocrResults.First(p => p.ResultType == RecogResultTypes.Barcode).Pages[i].Words)
                        {
                            resultString.AppendLine($"Type: {hit.Type} - Value: {hit.Text}");
                        }
                    }
                    MessageHandler.SendTestResults(resultString.ToString());
                }
                else
                {
                    MessageHandler.SendTestResults("No barcodes found");
                }
            }
            catch (OperationCanceledException)
            {
                // Reached when the awaited task is cancelled through cts.Token; the progress
                // window exists only if the ABBYY branch opened it, hence the null check.
                MessageHandler.SendMessage("Task cancelled");
                this.progWindow?.Dispatcher.Invoke(() => { this.progWindow.Close(); });
            }
            catch (AggregateException ex)
            {
                this.progWindow?.Dispatcher.Invoke(() => { this.progWindow.Close(); });
                // Unwraps a cancellation nested in an aggregate so it is reported the same way as
                // a direct one.
                if (ex.InnerException is OperationCanceledException)
                {
                    MessageHandler.SendMessage("Task cancelled");
                }
                else
                {
                    MessageHandler.SendPopupError(Resources.Message_Error_ProcessingFile_Title, ex.Message);
                }
            }
            catch (Exception ex)
            {
                this.progWindow?.Dispatcher.Invoke(() => { this.progWindow.Close(); });
                MessageHandler.SendPopupError(Resources.Message_Error_RecognizingFile_Title, ex.Message);
            }
            finally
            {
                // Runs on every exit path, so the busy flag is never left set after a failed or
                // cancelled test.
                cts.Dispose();
                IsBusy = false;
            }
        }

    }
}
