/*
 * Edits an OCR recognition profile, the base class's SelectedProfile cast to OcrSettings, and runs
 * it on a test file. Picking an engine type stores it in the profile, and RefreshEngine builds the
 * matching engine view model and, where used, the image cleanup selector. UpdateSubElements
 * re-announces the profile properties and rebuilds the engine when the profile reference changes.
 * ProcessTestFile validates the profile, then recognizes a clone of it against TestFileName with
 * progress and cancellation. It sends the page texts, plus any markdown file path, as test
 * results.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using Brateria.Enterprise.Activities.Recognition;
using Brateria.Enterprise.Activities.Recognition.Settings;
using Brateria.Enterprise.Activities.Recognition.Settings.Engines;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.Helper_Classes;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ProfileSelectViewModels;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.RecognitionSettingsViewModels.OcrSettingsViewModels
{
    public class OcrSettingsViewModel : RecognitionSettingsViewModel
    {
        public OcrSettingsViewModel(SettingsProfile selectedProfile, TreeViewItemViewModel parent) : base(selectedProfile, parent) { }

        /// <summary>
        /// Gets or sets the Selected Profile
        /// </summary>
        public OcrSettings Settings
        {
            get { return (OcrSettings)SelectedProfile; }
            set { SelectedProfile = value; OnPropertyChanged("Settings"); }
        }

        /// <summary>
        /// Gets the list of all <see cref="OcrEngineTypes"/> 
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> EngineTypesList
        {
            // Every OcrEngineTypes member is offered; picking one with no case in RefreshEngine
            // makes it throw NotImplementedException.
            get { return EnumHelper.GetAllValuesAndDescriptions<OcrEngineTypes>(); }
        }

        /// <summary>
        /// Gets or sets the Selected Engine Type
        /// </summary>
        public OcrEngineTypes SelectedEngineType
        {
            get { return Settings.OcrEngineType; }
            set
            {
                // Settings is written before RefreshEngine so its switch reads the new type. When
                // the value is unchanged, nothing is announced or rebuilt.
                if (Settings.OcrEngineType != value)
                {
                    Settings.OcrEngineType = value;
                    OnPropertyChanged("SelectedEngineType");
                    RefreshEngine();
                }
            }
        }

        /// <summary>
        /// Refreshes the OCR engine and image cleanup settings
        /// </summary>
        public override void RefreshEngine()
        {
            // Cleared first so that if the default case throws, the previous engine view model is
            // not left in place.
            EngineVm = null;
            switch (Settings.OcrEngineType)
            {
                case OcrEngineTypes.Abbyy:
                    ImageCleanupSettingsVm = new ProfileStringSelectViewModel(Properties.Resources.ImageCleanUpView_Title, ProfilesCollection.ImageCleanupAdvancedSettingsProfiles, ((BaseRecognitionSettings)SelectedProfile).ImageCleanupAdvancedSettings, typeof(ImageCleanupSettingsViewModels.ImageCleanupAdvancedSettingsViewModel), SelectedProfile, this);
                    EngineVm = new OcrEngineAbbyyViewModel(Settings.OcrEngineSettings as OcrEngineAbbyySettings, this);
                    break;
                case OcrEngineTypes.ExistingText:
                    // The existing-text engine gets no image cleanup selector, so it is set to
                    // null rather than kept from an earlier engine.
                    ImageCleanupSettingsVm = null;
                    EngineVm = new OcrEngineExistingTextViewModel(Settings.OcrEngineSettings as OcrEngineExistingTextSettings, this);
                    break;
                default:
                    throw new NotImplementedException("Ocr Engine Type not implemented...");
            }
        }

        private OcrEngineBaseViewModel _engineVm;

        /// <summary>
        /// Gets or sets the Engine ViewModel
        /// </summary>
        public OcrEngineBaseViewModel EngineVm
        {
            get { return _engineVm; }
            set { if (_engineVm != value) { _engineVm = value; OnPropertyChanged("EngineVm"); } }
        }


        /// <summary>
        /// Refreshes the profile to a new reference
        /// </summary>
        protected override void UpdateSubElements()
        {
            // Base work runs first, then the notifications make bindings re-read Settings and
            // SelectedEngineType from the new profile before RefreshEngine rebuilds the child view
            // models for it.
            base.UpdateSubElements();
            OnPropertyChanged("Settings");
            OnPropertyChanged("SelectedEngineType");
            OnPropertyChanged("EngineTypesList");

            RefreshEngine();
        }

        /// <summary>
        /// Processes the test file with the recognizer
        /// </summary>
        protected override void ProcessTestFile()
        {
            try
            {
                // A new token source is created for each run, and finally disposes it on every
                // exit path.
                cts = new CancellationTokenSource();
                var progress = new Progress<ProgressMessage>(this.ReportProgress);
                var watch = new Stopwatch();
                watch.Start();
                // Validate returns a list of errors and only the first one is shown. The early
                // return still runs finally, which disposes cts and clears IsBusy. No progress
                // window is open yet at this point.
                var isValid = Settings.Validate();
                if (isValid.Count > 0)
                {
                    MessageHandler.SendPopupError?.Invoke(Properties.Resources.Message_Error_ProcessingFile_Title, isValid[0].ErrString);
                    return;
                }

                List<OcrResult> ocrResults = null;

                InitializeProgressWindow(true, "Executing recognition ...");

                Recognizer recognizer = new Recognizer(progress, 0, cts.Token);

                // create a copy of the settings without them being added in the core settings
                OcrSettings tempSettings = ObjectCopier.Clone(Settings);
                // The clone is recognized instead of Settings, and IsDefault is cleared on the
                // copy only.
                tempSettings.IsDefault = false;

                // create a dummy process file for Existing Text recognition... Not doing this would create a NullReferenceException due to "document" being null on constructor
                WorkflowDocument process = new WorkflowDocument(Path.GetFileName(TestFileName), new Medium(TestFileName));
                // Distinct drops results that compare equal before they are listed.
                ocrResults = recognizer.PerformOcr(TestFileName, tempSettings, null, doc: process, overrideDisableMarkdown: true).Distinct().ToList();
                
                // Dispatcher.Invoke runs Close on the window's own thread, so the call works even
                // if this method runs off the UI thread.
                progWindow.Dispatcher.Invoke(progWindow.Close);
                watch.Stop();
                // Dividing ElapsedMilliseconds by 1000.0f gives seconds as a float; for example,
                // 2500 ms becomes 2.5.
                MessageHandler.SendPopupMessage?.Invoke(Properties.Resources.Message_TestCompleted_Title, string.Format(Properties.Resources.Message_RecognitionCompleted, watch.ElapsedMilliseconds / 1000.0f));

                var recogBuilder = new StringBuilder();
                if (ocrResults.Any())
                {
                    // The page count and page indexes come from the first result, while the text
                    // comes from the first result whose ResultType is Ocr. If no result has that
                    // type, First throws and the general catch shows the error.
                    for (int i = 0; i < ocrResults[0].Pages.Count; i++)
                    {
                        // One is added to PageIndex for display, so a PageIndex of 0 prints as
                        // Page 1.
                        recogBuilder.AppendLine($"=========== Page {ocrResults[0].Pages[i].PageIndex + 1} ===========");
                        recogBuilder.AppendLine();
                        recogBuilder.AppendLine(ocrResults.First(p => p.ResultType == RecogResultTypes.Ocr).Pages[i].Ocr.Trim());
                    }
                }
                else
                {
                    recogBuilder.AppendLine("No recogntion results...");
                }

                // The markdown path is read back from the dummy document's first medium after
                // recognition and is appended only when it is not blank.
                var markdownFile = process.Media.FirstOrDefault()?.MarkdownFile;
                if (!string.IsNullOrWhiteSpace(markdownFile))
                {
                    recogBuilder.AppendLine();
                    recogBuilder.AppendLine("Markdown file:");
                    recogBuilder.AppendLine(markdownFile);
                }

                MessageHandler.SendTestResults(recogBuilder.ToString());
            }
            catch (OperationCanceledException)
            {
                MessageHandler.SendMessage?.Invoke("Task cancelled");
                // The null-conditional covers a run that is cancelled before any progress window
                // exists.
                progWindow?.Dispatcher.Invoke(progWindow.Close);
            }
            catch (AggregateException e)
            {
                progWindow?.Dispatcher.Invoke(progWindow.Close);
                // Cancellation wrapped in an AggregateException is reported the same way as a
                // direct OperationCanceledException; any other failure shows the aggregate's
                // message.
                if (e.InnerException is OperationCanceledException)
                    MessageHandler.SendMessage?.Invoke("Task cancelled");
                else
                {
                    MessageHandler.SendPopupError?.Invoke(Properties.Resources.Message_Error_ProcessingFile_Title, e.Message);
                }
            }
            catch (Exception e)
            {
                progWindow?.Dispatcher.Invoke(progWindow.Close);
                MessageHandler.SendPopupError?.Invoke(Properties.Resources.Message_Error_RecognizingFile_Title, e.Message);
            }
            finally
            {
                cts.Dispose();
                IsBusy = false;
            }
        }

        /// <summary>
        /// Progress&lt;ProgressMessage&gt; invokes this through the synchronization context
        /// captured when ProcessTestFile created it, and each message is passed on to SendMessage.
        /// </summary>
        private void ReportProgress(ProgressMessage data)
        {
            SendMessage(data);
        }
    }
}
