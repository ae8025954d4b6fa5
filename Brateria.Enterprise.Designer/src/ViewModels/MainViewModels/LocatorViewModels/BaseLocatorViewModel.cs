/*
 * Base view model for editing one locator's settings and test-running it against either a single
 * file or the selected test documents. Property setters write straight through to the wrapped
 * Locator and raise change notifications, while lazily created DelegateCommands route UI actions
 * to the browse, test and cancel methods. A test run creates a fresh CancellationTokenSource,
 * shows a ProgressDialog on its own STA thread, validates the locator, executes it through
 * ProcessLocator or ProcessLocatorMulti, and replaces Alternatives with the results. CancelTest
 * shares the same token source, and every run closes the dialog through its own dispatcher and
 * clears IsBusy however it ends.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.Helper_Classes;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.RecognitionSettingsViewModels;
using Brateria.Enterprise.Designer.Views.ProfileViews.RecognitionSettingsViews;
using Telerik.Windows.Data;
using Telerik.Windows.Controls;
using Brateria.Enterprise.Designer.Properties;
using Brateria.Enterprise.Scripting;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels
{
    public abstract class BaseLocatorViewModel : TreeViewItemViewModel, ISettingsObjectViewModel
    {
        /// <summary>
        /// Created anew at the start of each test run and disposed in its finally block; CancelTest
        /// cancels it, and its token is passed to Locator.Execute.
        /// </summary>
        protected CancellationTokenSource cts;
        /// <summary>
        /// Created and shown on the background thread started by InitializeProgressWindow, so
        /// callers close it through its own Dispatcher.
        /// </summary>
        protected ProgressDialog progWindow;
        protected IProgress<ProgressMessage> progress;
        /// <summary>
        /// Static, so it is one handle shared by all instances; it is signalled by ShowProgWindow
        /// once progWindow has been assigned.
        /// </summary>
        protected internal static EventWaitHandle _progressWindowWaitHandle;

        private RadObservableCollection<LocatorFormatResultViewModel> _alternatives;
        private string _testFileName;
        private string _resultsFileName;
        private bool _isBusy;
        private string _busyContent;
        private DelegateCommand _browseTestFileCommand;
        private DelegateCommand _processTestFileCommand;
        private DelegateCommand _processTestDocumentsCommand;
        private DelegateCommand _cancelTestCommand;
        private DelegateCommand _processResultsFileCommand;
        private DelegateCommand _updateResultsFileCommand;
        private DelegateCommand _browseResultsFileCommand;
        /// <summary>
        /// Defaults to true and is passed to OcrResultHandler.LoadOcrResults for every file a test
        /// loads.
        /// </summary>
        private bool _useExistingRecogFiles = true;

        /// <summary>
        /// Passed to every ProgressDialog this class creates; nothing in this class assigns it.
        /// </summary>
        protected Action ActionCancel { get; set; }

        public BaseLocatorViewModel(BaseLocator locator)
        {
            Locator = locator;
            // Wraps the locator's own Region object, so region edits go to the same settings
            // instance.
            RegionVm = new RegionViewModel(Locator.Region);
        }

        public BaseLocator Locator { get; set; }
        public RegionViewModel RegionVm { get; set; }
        /// <summary>
        /// A plain auto-property with no notification; code that changes it raises
        /// ResultsFileVisibility itself, because that getter is derived from it.
        /// </summary>
        public bool IsTestMulti { get; set; } = false;

        public Visibility ResultsFileVisibility
        {
            get { return IsTestMulti ? Visibility.Visible : Visibility.Collapsed; }
        }

        public override string Name
        {
            get { return Locator.Name; }
            set
            {
                // The null check comes first so Equals is never called on a null name; a null
                // stored name is always overwritten and raises Name, even when the new value is
                // also null.
                if (Locator.Name == null || !Locator.Name.Equals(value))
                {
                    Locator.Name = value;
                    OnPropertyChanged("Name");
                }
            }
        }

        public string Description
        {
            get { return Locator.Description; }
            set
            {
                if (Locator.Description == null || !Locator.Description.Equals(value))
                {
                    Locator.Description = value;
                    OnPropertyChanged("Description");
                }
            }
        }

        public Guid Id
        {
            get { return Locator.Id; }
            set
            {
                // Guid compares by value, so assigning the same id raises no notification.
                if (!Locator.Id.Equals(value))
                {
                    Locator.Id = value;
                    OnPropertyChanged("Id");
                }
            }
        }

        public RadObservableCollection<LocatorFormatResultViewModel> Alternatives
        {
            get
            {
                // Created on first read and then kept, so the same collection instance stays bound
                // while test runs Clear and AddRange it.
                if (_alternatives == null)
                {
                    _alternatives = new RadObservableCollection<LocatorFormatResultViewModel>();
                }

                return _alternatives;
            }
        }

        public bool IgnoreEmptyAlternatives
        {
            get { return Locator.IgnoreEmptyAlternatives; }
            set
            {
                if (Locator.IgnoreEmptyAlternatives != value)
                {
                    Locator.IgnoreEmptyAlternatives = value;
                    OnPropertyChanged("IgnoreEmptyAlternatives");
                }
            }
        }

        public string TestFileName
        {
            get { return _testFileName; }
            // There is no equality check: every assignment raises TestFileName and pushes the path
            // into RegionVm.
            set
            {
                _testFileName = value;
                RegionVm.TestFileName = value;
                OnPropertyChanged("TestFileName");
                // Re-evaluates the command's File.Exists check, so the process button enables as
                // soon as an existing file is chosen.
                ProcessTestFileCommand.InvalidateCanExecute();
            }
        }

        public bool UseExistingRecogFiles
        {
            get { return _useExistingRecogFiles; }
            set
            {
                _useExistingRecogFiles = value;
                OnPropertyChanged("UseExistingRecogFiles");
            }
        }

        public string ResultsFileName
        {
            get { return _resultsFileName; }
            set
            {
                _resultsFileName = value;
                OnPropertyChanged("ResultsFileName");
                // Re-runs the File.Exists check on ProcessResultsFileCommand for the new path.
                ProcessResultsFileCommand.InvalidateCanExecute();
            }
        }

        public IEnumerable<KeyValuePair<string, string>> LocatorOcrTypesList
        {
            // Builds a new sequence of value and description pairs on each read.
            get { return EnumHelper.GetAllValuesAndDescriptions<LocatorOcrTypes>(); }
        }

        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                if (_isBusy != value)
                {
                    _isBusy = value;
                    OnPropertyChanged("IsBusy");
                }
            }
        }

        public string BusyContent
        {
            get { return _busyContent; }
            set
            {
                if (_busyContent != value)
                {
                    _busyContent = value;
                    OnPropertyChanged("BusyContent");
                }
            }
        }

        public DelegateCommand BrowseTestFileCommand
        {
            get
            {
                if (_browseTestFileCommand == null)
                {
                    // Each command is built once on first access; the ones with p => true can
                    // always execute.
                    _browseTestFileCommand = new DelegateCommand(p => { BrowseTestFile(); }, p => true);
                }

                return _browseTestFileCommand;
            }
        }

        public DelegateCommand ProcessTestFileCommand
        {
            get
            {
                if (_processTestFileCommand == null)
                {
                    _processTestFileCommand = new DelegateCommand(
                        p => { ProcessTestFile(); },
                        p => File.Exists(TestFileName));
                }

                return _processTestFileCommand;
            }
        }

        public DelegateCommand ProcessTestDocumentsCommand
        {
            get
            {
                if (_processTestDocumentsCommand == null)
                {
                    _processTestDocumentsCommand = new DelegateCommand(p => { ProcessTestDocuments(); }, p => true);
                }

                return _processTestDocumentsCommand;
            }
        }

        public DelegateCommand CancelTestCommand
        {
            get
            {
                if (_cancelTestCommand == null)
                {
                    _cancelTestCommand = new DelegateCommand(p => { CancelTest(); }, p => true);
                }

                return _cancelTestCommand;
            }
        }

        public DelegateCommand ProcessResultsFileCommand
        {
            get
            {
                if (_processResultsFileCommand == null)
                {
                    _processResultsFileCommand = new DelegateCommand(
                        p => { ProcessResultsFile(); },
                        p => File.Exists(ResultsFileName)
                    );
                }

                return _processResultsFileCommand;
            }
        }

        public DelegateCommand UpdateResultsFileCommand
        {
            get
            {
                if (_updateResultsFileCommand == null)
                {
                    _updateResultsFileCommand = new DelegateCommand(p => { UpdateResultsFile(); }, p => true);
                }

                return _updateResultsFileCommand;
            }
        }

        public DelegateCommand BrowseResultsFileCommand
        {
            get
            {
                if (_browseResultsFileCommand == null)
                {
                    _browseResultsFileCommand = new DelegateCommand(p => { BrowseResultsFile(); }, p => true);
                }

                return _browseResultsFileCommand;
            }
        }

        private void BrowseTestFile()
        {
            var browser = new BrowseHandler
            {
                DefaultExtension = ".*",
                DefaultFilter = "All Files (.*)|*.*"
            };

            // The dialog starts in the current file's folder only when that folder still exists;
            // otherwise BrowseHandler keeps its default.
            if (!string.IsNullOrWhiteSpace(TestFileName) && Directory.Exists(Path.GetDirectoryName(TestFileName)))
            {
                browser.InitialDirectory = Path.GetDirectoryName(TestFileName);
            }

            // When the dialog is cancelled, TestFileName keeps its previous value.
            if (browser.OpenFileDialog())
            {
                TestFileName = browser.SelectedLocation;
            }
        }

        private void BrowseResultsFile()
        {
            var browser = new BrowseHandler
            {
                DefaultExtension = ".csv",
                DefaultFilter = "Csv Files (.csv)|*.csv"
            };

            // Same rule as BrowseTestFile: reuse the existing folder of the current results path,
            // filtered to .csv files.
            if (!string.IsNullOrWhiteSpace(ResultsFileName) &&
                Directory.Exists(Path.GetDirectoryName(ResultsFileName)))
            {
                browser.InitialDirectory = Path.GetDirectoryName(ResultsFileName);
            }

            if (browser.OpenFileDialog())
            {
                ResultsFileName = browser.SelectedLocation;
            }
        }

        /// <summary>
        /// Empty hook, run by ProcessResultsFileCommand, for derived locators to override.
        /// </summary>
        protected virtual void ProcessResultsFile()
        {
        }

        /// <summary>
        /// Empty hook, run by UpdateResultsFileCommand, for derived locators to override.
        /// </summary>
        protected virtual void UpdateResultsFile()
        {
        }

        private void CancelTest()
        {
            BusyContent = "Cancelling...";
            // Signals the token given to Locator.Execute; the run then ends in one of the
            // cancellation catches of ProcessTestFile or ProcessTestDocuments.
            cts.Cancel();
        }

        protected virtual void ProcessTestFile()
        {
            try
            {
                cts = new CancellationTokenSource();

                // Progress reports from the locator are forwarded to SendMessage, which updates
                // BusyContent and the message log.
                var progress = new ConsoleProgress<ProgressMessage>(data =>
                {
                    SendMessage(data);
                });

                var ocrResults = OcrResultHandler.LoadOcrResults(TestFileName, UseExistingRecogFiles);

                var sw = new Stopwatch();
                // For a FormatLocator, the first loaded OCR result takes the locator's
                // OcrSettingsId as its ProfileId; an empty result list is left untouched.
                if (Locator is FormatLocator formatLocator && ocrResults.Any())
                {
                    ocrResults.First().ProfileId = formatLocator.OcrSettingsId;
                }

                // Stopwatch.Start has no effect on a running watch, so with the base
                // ProcessLocator the time runs from here until that method stops it after
                // Locator.Execute; 2500 ms then reads as 2.5 seconds in the popup.
                sw.Start();

                // Blocks until the progress window thread has created the dialog; true asks for an
                // indeterminate bar.
                InitializeProgressWindow(true, "Executing locator ...");
            
                List<ValidateResult> validationResults = Locator.Validate();
                if (validationResults.Any())
                {
                    // All validation errors are joined, one per line, into a single exception that
                    // the general catch shows as a popup.
                    throw new Exception(string.Join(Environment.NewLine,validationResults.Select(p => p.ErrString)));
                }

                ProcessLocator(progress, ocrResults, sw);

                // The dialog belongs to another thread, so it is closed through that thread's
                // dispatcher.
                progWindow.Dispatcher.Invoke(progWindow.Close);

                // Both dictionary and local databases opened during the run are unloaded before
                // the completion popup.
                DatabasesCollection.Dictionaries.ForEach(p => p.UnloadDatabase());
                DatabasesCollection.LocalDatabases.ForEach(p => p.UnloadDatabase());

                sw.Stop();

                MessageHandler.SendPopupMessage(Resources.Message_TestCompleted_Title,
                    string.Format(Resources.Message_TestCompleted, sw.ElapsedMilliseconds / 1000.0f));
            }
            catch (AggregateException ex)
            {
                // The null-conditional covers failures before the dialog exists, such as
                // LoadOcrResults throwing.
                progWindow?.Dispatcher.Invoke(progWindow.Close);
                // A cancellation wrapped in an AggregateException is reported as a plain message;
                // any other aggregate shows only its first inner exception's message.
                if (ex.InnerExceptions.Any(p => p is OperationCanceledException))
                {
                    MessageHandler.SendMessage("Task cancelled");
                }
                else
                {
                    MessageHandler.SendPopupError(Resources.Message_Error_ProcessingFile_Title,
                        ex.InnerException.Message);
                }
            }
            catch (OperationCanceledException)
            {
                progWindow?.Dispatcher.Invoke(progWindow.Close);

                MessageHandler.SendMessage("Task cancelled");
            }
            catch (ScriptException sex)
            {
                // ScriptException is caught before the general Exception so the editor can jump to
                // the failing line; the reported Line is reduced by one before ScrollToLine.
                progWindow?.Dispatcher.Invoke(progWindow.Close);

                MessageHandler.SendPopupError(Resources.Message_Error_ProcessingFile_Title, sex.Message);
                (this as ScriptLocatorViewModel).ScriptEditorVm.CodeEditorVm.ScrollToLine(sex.Line - 1);
            }
            catch (Exception ex)
            {
                progWindow?.Dispatcher.Invoke(progWindow.Close);

                MessageHandler.SendPopupError(Resources.Message_Error_ProcessingFile_Title, ex.Message);
            }
            finally
            {
                // Runs on success, cancellation and error alike, so each run's token source is
                // disposed and IsBusy ends false.
                cts.Dispose();
                IsBusy = false;
            }
        }

        /// <summary>
        /// Empty body; ProcessTestDocuments uses it as its progress callback, so locator progress
        /// reports are dropped during multi-document runs.
        /// </summary>
        public void Dummy()
        {

        }

        protected virtual void ProcessTestDocuments()
        {
            // Returns before any token source or dialog is created when no test document is
            // selected.
            if (TestDocumentsViewModel.Instance.Documents.Any(p => p.IsSelected) == false)
            {
                MessageHandler.SendPopupError("Processing test", "No test documents selected");
                return;
            }

            try
            {
                cts = new CancellationTokenSource();

                var progress = new ConsoleProgress<ProgressMessage>(data =>
                {
                    Dummy();
                });

                var sw = new Stopwatch();

                sw.Start();
                
                // false gives a determinate bar, which ProcessLocatorMulti advances once per
                // document.
                InitializeProgressWindow(false, "Executing locator ...");

                // Validate the locator settings
                List<ValidateResult> validationResults = Locator.Validate();
                if (validationResults.Any())
                {
                    throw new Exception(string.Join(Environment.NewLine, validationResults.Select(p => p.ErrString)));
                }


                // The base ProcessLocatorMulti returns null, so the completion popup gets no
                // results suffix unless an override returns text.
                string message = ProcessLocatorMulti(progress);

                progWindow.Dispatcher.Invoke(progWindow.Close);

                sw.Stop();

                // Only local databases are unloaded here, each cast to LocalDatabase.
                DatabasesCollection.LocalDatabases.ForEach(p => (p as LocalDatabase).UnloadDatabase());

                MessageHandler.SendPopupMessage(Resources.Message_TestCompleted_Title,
                    string.Format(Resources.Message_TestCompleted, sw.ElapsedMilliseconds / 1000.0f) + (message != null ? " - Test results: " + message : ""));
            }
            catch (AggregateException ex)
            {
                progWindow?.Dispatcher.Invoke(progWindow.Close);
                if (ex.InnerExceptions.Any(p => p is OperationCanceledException))
                {
                    MessageHandler.SendMessage("Task cancelled");
                }
                else
                {
                    MessageHandler.SendPopupError(Resources.Message_Error_ProcessingFile_Title,
                        ex.InnerException.Message);
                }
            }
            catch (OperationCanceledException)
            {
                progWindow?.Dispatcher.Invoke(progWindow.Close);

                MessageHandler.SendMessage("Task cancelled");
            }
            catch (ScriptException sex)
            {
                progWindow?.Dispatcher.Invoke(progWindow.Close);

                MessageHandler.SendPopupError(Resources.Message_Error_ProcessingFile_Title, sex.Message);
                (this as ScriptLocatorViewModel).ScriptEditorVm.CodeEditorVm.ScrollToLine(sex.Line - 1);
            }
            catch (Exception ex)
            {
                progWindow?.Dispatcher.Invoke(progWindow.Close);

                MessageHandler.SendPopupError(Resources.Message_Error_ProcessingFile_Title, ex.Message);
            }
            finally
            {
                cts.Dispose();
                IsBusy = false;
            }

            // Runs after the finally block, giving focus back to the application's first window
            // once the topmost progress dialog has closed.
            Application.Current.Windows[0].Activate();
        }

        /// <summary>
        /// Thread body started by InitializeProgressWindow; it must run on its own STA thread,
        /// because it runs a dispatcher loop for the dialog.
        /// </summary>
        protected void ShowProgWindow()
        {
            try
            {
                // ActionCancel is given to the dialog at construction, so it must be assigned
                // before the window is created to take part.
                progWindow = new ProgressDialog(ActionCancel)
                {
                    IsTopmost = true,
                    Header = "Processing locator..."
                };

                // show the progress dialog as modeless window
                progWindow.Show();
                // Closing the dialog shuts down this thread's dispatcher, which makes
                // Dispatcher.Run return and lets the thread end.
                progWindow.Closed += (s, e) => Dispatcher.CurrentDispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
                // Set only after progWindow is assigned and shown, so the waiting caller can use
                // the field once WaitOne returns.
                _progressWindowWaitHandle.Set();
                // Make sure any issues here stay inside this method. e.g. outside this method the progWindow handle is not set.
                // The method will be blocking on the handle.
                try
                {
                    // Pumps messages for the dialog until the Closed handler shuts the dispatcher
                    // down.
                    Dispatcher.Run();
                }
                catch (Exception ex)
                {
                    // If the received message is about ContextSwitch then reenter the message loop .. 
                    Thread.Sleep(1000);
                    // After a one-second pause the message loop is entered once more; a second
                    // failure falls to the outer catch, which discards it.
                    Dispatcher.Run();
                }
            }
            catch (Exception ex)
            {
            }
        }

        protected virtual void ProcessLocator(IProgress<ProgressMessage> progress, List<OcrResult> ocrResults,
            Stopwatch stopwatch)
        {
            // Switching to single-file mode hides the results-file controls, which are bound to
            // ResultsFileVisibility.
            IsTestMulti = false;
            OnPropertyChanged("ResultsFileVisibility");

            var wfd = new WorkflowDocument(Path.GetFileName(TestFileName), TestFileName);
            // The OCR results loaded by the caller are attached to the document's first media
            // entry, so Execute works on them.
            wfd.Media[0].OcrResults = ocrResults;

            stopwatch.Start();
            // Runs the locator on a one-document list with the run's cancellation token;
            // cancellation surfaces as an exception caught by ProcessTestFile.
            var results = Locator.Execute(null, new List<WorkflowDocument> { wfd },0, progress, cts.Token);
            stopwatch.Stop();

            // Called after Execute, so OCR data produced during the run is stored with the
            // document.
            OcrResultHandler.StoreOcrResults(wfd);

            // Add file details to results.
            if (results != null)
            {
                // Every returned alternative is tagged with the tested path and its
                // WorkflowDocument before being wrapped for display.
                results.ForEach(p => p.FileNameFull = TestFileName);
                results.ForEach(p => p.Document = wfd);
            }

            // Previous results are cleared on every run, even when Execute returns null and
            // nothing replaces them.
            Alternatives.Clear();

            if (results != null)
                Alternatives.AddRange(results.Select(p => new LocatorFormatResultViewModel(p)));
        }

        /// <summary>
        /// Runs the locator once per selected test document, loading and storing OCR results for
        /// each, and shows one alternative row per document.
        /// </summary>
        protected virtual string ProcessLocatorMulti(IProgress<ProgressMessage> progress)
        {
            IsTestMulti = true;
            OnPropertyChanged("ResultsFileVisibility");

            var results = new List<IAlternative>();
            // Materialised with ToList so the selection is fixed for the whole run.
            var files = TestDocumentsViewModel.Instance.Documents.Where(p => p.IsSelected == true).ToList();
            int i = 0;
            int count = files.Count();
            foreach (var entry in files)
            {
                i++;
                // i is one-based, so with three documents the bar moves through 1 of 3, 2 of 3 and
                // 3 of 3.
                progWindow.UpdateProgress(string.Format(Resources.LocatorView_ProcessingDocument, i, count, entry.Name), i,
                    count);

                var ocrResults = OcrResultHandler.LoadOcrResults(entry.FullName, UseExistingRecogFiles);

                var wfd = new WorkflowDocument(Path.GetFileName(entry.FullName), entry.FullName);
                wfd.Media[0].OcrResults = ocrResults;

                var result = Locator.Execute(null, new List<WorkflowDocument> { wfd },0, progress, cts.Token);

                OcrResultHandler.StoreOcrResults(wfd);

                // Only the first alternative of each document is kept; a null or empty result
                // becomes a blank Alternative so every document still gets a row.
                IAlternative alternative = result?.FirstOrDefault() ?? new Alternative();
                alternative.FileNameFull = entry.FullName;
                alternative.Document = wfd;
                results.Add(alternative);
            }

            Alternatives.Clear();

            // Rows appear in the order the documents were selected and processed.
            Alternatives.AddRange(results.Select(p => new LocatorFormatResultViewModel(p)));

            return null;
        }

        /// <summary>
        /// Blocks the calling thread until the dialog exists, then sets its bar type and initial
        /// text on a 0 to 100 scale.
        /// </summary>
        protected void InitializeProgressWindow(bool isIndeterminate, string initialText)
        {
            try
            {
                // Show progress window in another thread. This will allow screen updating ...
                _progressWindowWaitHandle = new AutoResetEvent(false);
                // The handle is disposed once WaitOne returns, so it only serves this one startup
                // handshake.
                using (_progressWindowWaitHandle)
                {
                    var newWindowThread = new Thread(ShowProgWindow);
                    // WPF windows need an STA thread; as a background thread it does not keep the
                    // process alive.
                    newWindowThread.SetApartmentState(ApartmentState.STA);
                    newWindowThread.IsBackground = true;
                    newWindowThread.Start();

                    // Returns only after ShowProgWindow sets the handle, which it does after
                    // assigning progWindow.
                    _progressWindowWaitHandle.WaitOne();
                }

                // Reached only after the handshake, so progWindow refers to the new dialog.
                progWindow.SetProgressBarType(isIndeterminate);
                progWindow.UpdateProgress(initialText, 0, 100);
            }
            catch (Exception ex)
            {
            }
        }

        protected void SendMessage(ProgressMessage message)
        {
            // Every message becomes the busy text; Error messages go to SendError and all other
            // types to SendMessage.
            BusyContent = message.Text;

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

        #region ISettingsObjectViewModel Interface

        public ISettingsObject SettingsObject
        {
            // The locator itself is the settings object exposed through ISettingsObjectViewModel.
            get { return Locator; }
        }

        #endregion
    }
}
