/*
 * Backs the test-document panel, holding the chosen documents folder and test suite file and
 * listing matching document files from that folder. MainSettings keeps the five most recently used
 * folders and suite files. Changing the folder or any file-type flag rebuilds Documents through
 * LoadDocumentSet and GetFiles. Commands open folder and file pickers or the test suite dialog,
 * and editing and processing are enabled only while the suite file exists. A progress dialog can
 * be hosted on its own STA thread, and a wait handle blocks the caller until that dialog exists.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;
using Brateria.Enterprise.TestSuite;
using System.Collections.Specialized;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Designer.ViewModels.Dialogs.TestSuiteDialogViewModels;
using Brateria.Enterprise.Designer.Views.Dialogs;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels
{
    public partial class TestDocumentsViewModel : ViewModelBase
    {
        /// <summary>
        /// Cancelled by the progress dialog's cancel action, so it must be assigned before that
        /// dialog can be cancelled.
        /// </summary>
        protected CancellationTokenSource cts;
        // Instance + constructor used to remember state
        private static readonly TestDocumentsViewModel _instance = new TestDocumentsViewModel();
        /// <summary>
        /// Created once when the type initializes; TestResultsViewModel reads the suite definition
        /// through this instance.
        /// </summary>
        public static TestDocumentsViewModel Instance { get { return _instance; } }
        public TestDocumentsViewModel()
        {
        }

        //------------ Busy variables/handling
        #region TIMOUT AND CANCELLATION ------------------------------------------

        protected TestSuiteProgressDialog progWindow;
        /// <summary>
        /// The progress thread sets this once progWindow is assigned. InitializeProgressWindow
        /// waits on it and disposes it afterwards.
        /// </summary>
        protected internal static EventWaitHandle _progressWindowWaitHandle;

        /// <summary>
        /// Turns a progress message into a line in the dialog. Obsolete text is indented by two
        /// tabs and Block text is framed by dashes. Warning and Normal text pass unchanged, while
        /// Error or any other type adds nothing.
        /// </summary>
        private void SendMessage(ProgressMessage message)
        {
            switch (message.Type)
            {
                case ProgressTypes.Warning:
                    progWindow.UpdateProgress(message.Text);
                    return;
                case ProgressTypes.Obsolete:
                    progWindow.UpdateProgress("\t\t" + message.Text);
                    return;
                case ProgressTypes.Block:
                    progWindow.UpdateProgress("-----------------" + message.Text + "-----------------");
                    return;
                case ProgressTypes.Normal:
                    progWindow.UpdateProgress(message.Text);
                    return;
                case ProgressTypes.Error:
                    return;
            }
            return;
        }

        protected void ShowProgWindow()
        {
            // Runs on the dedicated STA thread, so the dialog belongs to that thread's dispatcher.
            progWindow = new TestSuiteProgressDialog(() => cts.Cancel()) { Header = "Executing test..." };
            progWindow.Show();
            // Closing the dialog shuts down this thread's dispatcher, which ends Dispatcher.Run
            // below and lets the background thread finish.
            progWindow.Closed += (s, e) =>
            {
                Dispatcher.CurrentDispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
            };
            // Signals only after progWindow is assigned and shown, so the waiting caller can use
            // it at once.
            _progressWindowWaitHandle.Set();
            // Blocks here, pumping messages for the dialog, until the Closed handler shuts the
            // dispatcher down.
            Dispatcher.Run();
        }

        protected void InitializeProgressWindow(bool isIndeterminate, string initialText)
        {
            // The handle is created before the thread starts, so ShowProgWindow finds it when it
            // signals. The using block disposes it once WaitOne returns.
            using (_progressWindowWaitHandle = new AutoResetEvent(false))
            {
                var thread = new Thread(ShowProgWindow);
                // WPF windows need an STA thread, and IsBackground lets the process exit without
                // waiting for this thread.
                thread.SetApartmentState(ApartmentState.STA);
                thread.IsBackground = true;
                thread.Start();
                // Without this wait, progWindow could still be null when UpdateProgress is called
                // below.
                _progressWindowWaitHandle.WaitOne();
            }

            progWindow.UpdateProgress(initialText);
        }


        private bool _isBusy;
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

        private string _busyContent;
        public string BusyContent
        {
            get { return _busyContent; }
            set
            {
                if(_busyContent != value)
                {
                    _busyContent = value;
                    OnPropertyChanged("BusyContent");
                }
            }
        }
        #endregion

        #region ------------------------------bindable data--------------------------------
        /// <summary>
        /// Each file-type flag rebuilds the document list only when its value changes. PDF starts
        /// enabled and the others start disabled.
        /// </summary>
        private bool 	_usePng;
        public bool UsePng
        {
            get { return _usePng; }
            set
            {
                if (_usePng != value)
                {
                    _usePng = value;
                    OnPropertyChanged("UsePng");
                    LoadDocumentSet();
                }
            }
        }

        private bool _useTif;
        public bool UseTif
        {
            get { return _useTif; }
            set
            {
                if (_useTif != value)
                {
                    _useTif = value;
                    OnPropertyChanged("UseTif");
                    LoadDocumentSet();
                }
            }
        }

        private bool _useJpeg;
        public bool UseJpeg
        {
            get { return _useJpeg; }
            set
            {
                if (_useJpeg != value)
                {
                    _useJpeg = value;
                    OnPropertyChanged("UseJpeg");
                    LoadDocumentSet();
                }
            }
        }

        private bool _usePdf = true;
        public bool UsePdf
        {
            get { return _usePdf; }
            set
            {
                if (_usePdf != value)
                {
                    _usePdf = value;
                    OnPropertyChanged("UsePdf");
                    LoadDocumentSet();
                }
            }
        }

        private string? _textResult;
        public string TextResult
        {
            get { return _textResult; }
            set
            {
                _textResult = value;
                OnPropertyChanged("TextResult");
                // Unlike the flags, this reloads the document list on every assignment, even when
                // the value is unchanged.
                LoadDocumentSet();
            }
        }

        private string? _documentsFolder;
        public string DocumentsFolder
        {
            get { return _documentsFolder; }
            set
            {
                // Null, or the same path compared case-sensitively, is ignored, so there is no
                // reload and no notification.
                if (value != null)
                {
                    if (!value.Equals(_documentsFolder))
                    {
                        _documentsFolder = value;
                        LoadDocumentSet();
                        // A blank path is still stored and reloaded, but it is not added to the
                        // recent list.
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            // Reading DocumentsFolderList first rebuilds _documentsFolderList from
                            // the saved settings, and the edits below then go to that fresh list.
                            // A case-insensitive match is moved to the front, so saved [A, B, C]
                            // with value B gives [B, A, C]. An unknown path is inserted first.
                            var doesExist = DocumentsFolderList.FirstOrDefault(p => p.Equals(value, StringComparison.InvariantCultureIgnoreCase));
                            if (doesExist != null)
                            {
                                this._documentsFolderList.Remove(doesExist);
                                this._documentsFolderList.Insert(0, doesExist);
                            }
                            else _documentsFolderList.Insert(0, value);

                            // The saved list is rewritten from the front of the in-memory list,
                            // keeping at most five entries. With five folders already saved, a new
                            // one pushes the oldest out.
                            if (MainViewModels.MainSettings.TestDocumentSet == null)
                            { MainViewModels.MainSettings.TestDocumentSet = new StringCollection(); }
                            MainViewModels.MainSettings.TestDocumentSet.Clear();

                            foreach (var item in _documentsFolderList.Take(5))
                            { MainViewModels.MainSettings.TestDocumentSet.Add(item); }
                        }

                        OnPropertyChanged("DocumentsFolder");
                    }
                }
            }
        }
        #endregion


        private string _testSuiteFile;
        public string TestSuiteFile
        {
            get { return _testSuiteFile; }
            set
            {
                if (value != null)
                {
                    if (!value.Equals(_testSuiteFile))
                    {
                        _testSuiteFile = value;
                        // The same most-recent handling as DocumentsFolder, applied to
                        // TestSuiteFilesList and MainSettings.TestSuiteFiles.
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            var doesExist = TestSuiteFilesList.FirstOrDefault(p => p.Equals(value, StringComparison.InvariantCultureIgnoreCase));
                            if (doesExist != null)
                            {
                                this._testSuiteFilesList.Remove(doesExist);
                                this._testSuiteFilesList.Insert(0, doesExist);
                            }
                            else _testSuiteFilesList.Insert(0, value);

                            if (MainViewModels.MainSettings.TestSuiteFiles == null)
                            { MainViewModels.MainSettings.TestSuiteFiles = new StringCollection(); }
                            MainViewModels.MainSettings.TestSuiteFiles.Clear();

                            foreach (var item in _testSuiteFilesList.Take(5))
                            { MainViewModels.MainSettings.TestSuiteFiles.Add(item); }
                        }
                        OnPropertyChanged("TestSuiteFile");
                        // Edit and Process depend on File.Exists(TestSuiteFile), so their enabled
                        // state is queried again after every change.
                        EditTestSuiteFileCommand.InvalidateCanExecute();
                        ProcessTestSuiteCommand.InvalidateCanExecute();
                    }
                }
            }
        }

        private RadObservableCollection<string>? _documentsFolderList;
        public RadObservableCollection<string> DocumentsFolderList
        {
            get
            {
                // Each read clears and refills the list from MainSettings.TestDocumentSet. The
                // saved settings are therefore the source of truth, and changes made only to this
                // collection last until the next read.
                if (_documentsFolderList == null) _documentsFolderList = new RadObservableCollection<string>();
                _documentsFolderList.Clear();

                if (MainViewModels.MainSettings.TestDocumentSet == null)
                { MainViewModels.MainSettings.TestDocumentSet = new StringCollection(); }
                foreach (var item in MainViewModels.MainSettings.TestDocumentSet)
                {
                    _documentsFolderList.Add(item);
                }

                return _documentsFolderList;
            }
        }

        private RadObservableCollection<string>? _testSuiteFilesList;
        public RadObservableCollection<string> TestSuiteFilesList
        {
            get
            {
                // Rebuilt from MainSettings.TestSuiteFiles on every read, in the same way as
                // DocumentsFolderList.
                if (_testSuiteFilesList == null) _testSuiteFilesList = new RadObservableCollection<string>();
                _testSuiteFilesList.Clear();

                if (MainViewModels.MainSettings.TestSuiteFiles == null)
                { MainViewModels.MainSettings.TestSuiteFiles = new StringCollection(); }
                foreach (var item in MainViewModels.MainSettings.TestSuiteFiles)
                {
                    _testSuiteFilesList.Add(item);
                }

                return _testSuiteFilesList;
            }
        }

        private void LoadDocumentSet()
        {
            // Directory.Exists is false for a null or missing folder, and in that case the list is
            // emptied.
            if (Directory.Exists(_documentsFolder))
            {
                // Builds a '|' separated pattern list from the flags in the order jpeg, tif, pdf,
                // png. For example, UseJpeg and UsePdf give "*.jpg|*.jpeg|*.pdf".
                string filter = "";
                if (UseJpeg)
                    filter += "*.jpg|*.jpeg";
                if (UseTif)
                    filter += (string.IsNullOrEmpty(filter) ? "" : "|") + "*.tif|*.tiff";
                if (UsePdf)
                    filter += (string.IsNullOrEmpty(filter) ? "" : "|") + "*.pdf";
                if (UsePng)
                    filter += (string.IsNullOrEmpty(filter) ? "" : "|") + "*.png";

                // Searches all subfolders. Documents is cleared only after the search, so an
                // exception during the search leaves the old list in place.
                var files = GetFiles(_documentsFolder, filter, SearchOption.AllDirectories);
                Documents.Clear();

                foreach (var file in files)
                {
                    Documents.Add(new TestDocument(file));
                }
            }
            else
                Documents.Clear();
        }

        private RadObservableCollection<TestDocument> _documents;
        public RadObservableCollection<TestDocument> Documents
        {
            get
            {
                // Created on first read and then reused, so bindings keep the same collection
                // while LoadDocumentSet clears and refills it.
                if (_documents == null) _documents = new RadObservableCollection<TestDocument>();
                return _documents;
            }
        }

        #region File loading utility function
        //Do not use Directory.GetFiles(path, string.Join("|",allowedFilenames));
        //Because it returns too much on dos based systems due to the length of the filenames
        //See https://msdn.microsoft.com/en-us/library/windows/desktop/aa365247(v=vs.85).aspx for details;
        public string[] GetFiles(string path, string searchPattern, SearchOption searchOption)
        {
            // Runs one Directory.GetFiles call per pattern, so "*.tif|*.tiff" gives two searches.
            // The results are sorted, and Distinct drops any path returned by more than one
            // pattern while keeping the sorted order.
            string[] searchPatterns = searchPattern.Split('|');
            List<string> files = new List<string>();
            foreach (string sp in searchPatterns)
                files.AddRange(Directory.GetFiles(path, sp, searchOption));
            files.Sort();
            return files.Distinct().ToArray();
        }
        #endregion

        #region ---------- Browse command ---------- (UI command)
        private DelegateCommand? _browserFolderCommand;
        public DelegateCommand BrowseFolderCommand
        {
            get
            {
                // Each command is created on first read and cached. Browse and New are always
                // enabled.
                return _browserFolderCommand ?? (_browserFolderCommand = new DelegateCommand(
                    p => this.BrowseFolder(),
                    p => true ));
            }
        }

        private DelegateCommand? _browseTestSuiteFileCommand;
        public DelegateCommand BrowseTestSuiteFileCommand
        {
            get
            {
                return _browseTestSuiteFileCommand ?? (_browseTestSuiteFileCommand = new DelegateCommand(
                    p => this.BrowseTestSuiteFile(),
                    p => true));
            }
        }

        private DelegateCommand? _newTestSuiteFileCommand;
        public DelegateCommand NewTestSuiteFileCommand
        {
            get
            {
                return _newTestSuiteFileCommand ?? (_newTestSuiteFileCommand = new DelegateCommand(
                    p => this.NewTestSuite(),
                    p => true));
            }
        }


        private DelegateCommand? _editTestSuiteFileCommand;
        public DelegateCommand EditTestSuiteFileCommand
        {
            get
            {
                // Enabled only while the suite file exists on disk; the TestSuiteFile setter
                // queries this again after each change.
                return _editTestSuiteFileCommand ?? (_editTestSuiteFileCommand = new DelegateCommand(
                    p => this.EditTestSuite(),
                    p => File.Exists(TestSuiteFile)));
            }
        }


        private DelegateCommand? _processTestSuiteCommand;
        public DelegateCommand ProcessTestSuiteCommand
        {
            get
            {
                return _processTestSuiteCommand ?? (_processTestSuiteCommand = new DelegateCommand(
                    p => this.ProcessTestSuite(),
                    p => File.Exists(TestSuiteFile)));
            }
        }
        #endregion



        private void BrowseFolder()
        {
            BrowseHandler bh = new BrowseHandler();

            // Starts the picker in the current folder, but only when that folder still exists.
            if (!string.IsNullOrWhiteSpace(DocumentsFolder))
                if (Directory.Exists(DocumentsFolder)) bh.InitialDirectory = DocumentsFolder;

            // Assigning through the DocumentsFolder setter updates the recent list, the settings
            // and the document list.
            if (bh.FolderBrowserDialog())
                DocumentsFolder = bh.SelectedLocation;
        }

        private void BrowseTestSuiteFile()
        {
            // Limits the picker to .otf files. It starts in the folder of the current suite file
            // when that folder exists.
            BrowseHandler bh = new BrowseHandler { DefaultExtension = ".otf", DefaultFilter = "Brateria Test File (.otf)|*.otf"};

            if (!string.IsNullOrWhiteSpace(TestSuiteFile))
                if (Directory.Exists(Path.GetDirectoryName(TestSuiteFile))) bh.InitialDirectory = Path.GetDirectoryName(TestSuiteFile);

            if (bh.OpenFileDialog())
                TestSuiteFile = bh.SelectedLocation;
        }


        private void EditTestSuite()
        {
            var dvm = new TestSuiteDialogViewModel(TestSuiteFile, false);
            // Opens a modeless dialog, owned by the application's first window, for the current
            // suite file.
            var dlg = new TestSuiteDialog() { Owner = Application.Current.Windows[0], DataContext = dvm };
            dlg.Show();
        }

        private void NewTestSuite()
        {
            // The same dialog, opened with no file and the flag set to true.
            var dvm = new TestSuiteDialogViewModel(null, true);
            var dlg = new TestSuiteDialog() { Owner = Application.Current.Windows[0], DataContext = dvm };
            dlg.Show();
        }



        internal TestSuiteDefinition TestSuiteDefinition
        {
            get
            {
                // Loads from disk on every read. A missing file or any exception during loading
                // yields null, so callers must handle null.
                try { if (File.Exists(TestSuiteFile)) return TestSuiteDefinitionSerializer.Load(TestSuiteFile); }
                catch (Exception) { }
                return null;
            }
        }
    }
}
