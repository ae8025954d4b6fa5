/*
 * Base view model for a settings profile node in the tree. It exposes the selected profile, a
 * test-file workflow (browse, process, cancel) and busy-indicator state for subclasses to drive.
 * CancelTest cancels whatever token source a subclass stores in cts. A progress window can run on
 * its own STA thread with its own dispatcher: InitializeProgressWindow blocks until ShowProgWindow
 * has created the window, and closing the window shuts that dispatcher down.
 */
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Common.UI.Gui
{
    public abstract class SettingsProfileViewModel : TreeViewItemViewModel, ISettingsObjectViewModel
    {
        protected CancellationTokenSource cts;
        SettingsProfile selectedProfile;
        protected ProgressDialog progWindow;
        protected EventWaitHandle _progressWindowWaitHandle;

        public SettingsProfileViewModel(SettingsProfile selectedProfile, TreeViewItemViewModel parent)
            : base( parent, false )
        {
            this.selectedProfile = selectedProfile;
        }

        /// <summary>
        /// Reads through SelectedProfile, so it throws while no profile is set.
        /// </summary>
        public string ProfileName { get { return SelectedProfile.Name; } }

        public SettingsProfile SelectedProfile
        {
            get { return selectedProfile; }
            set
            {
                selectedProfile = value;
                OnPropertyChanged("SelectedProfile");
                // After notifying, it lets subclasses refresh dependent state.
                UpdateSubElements();
            }
        }

        protected virtual void UpdateSubElements() {}

        public virtual string TestFileName {
            get { return testFileName; }
            set
            {
                testFileName = value;
                OnPropertyChanged("TestFileName");
                    // The command's can-execute test calls File.Exists on this name, so a null or
                    // missing path keeps it disabled.
                    ProcessTestFileCommand.InvalidateCanExecute();
            }
        }

        string testFileName;
        public bool UseExistingRecogFiles
        {
            get { return useExistingRecogFiles; }
            set
            {
                useExistingRecogFiles = value;
                OnPropertyChanged("UseExistingRecogFiles");
            }
        }
        bool useExistingRecogFiles = true;

        public virtual Visibility UseExistingRecogFilesVisibility {
            get { return Visibility.Collapsed; }
        }

        public Visibility ProcessTestDocumentsVisibility { get { return Visibility.Collapsed; } }

        DelegateCommand browseTestFileCommand;
        DelegateCommand processTestFileCommand;
        DelegateCommand cancelTestCommand;

        public List<SettingsProfile> ProfilesList { get; set; }

        public DelegateCommand BrowseTestFileCommand
        {
            get
            {

                if (browseTestFileCommand == null)
                    browseTestFileCommand = new DelegateCommand(p => BrowseTestFile(), p => true);

                return browseTestFileCommand;
            }
        }
        public DelegateCommand ProcessTestFileCommand
        {
            get
            {

                if (processTestFileCommand == null)
                    processTestFileCommand = new DelegateCommand(p => ProcessTestFile(), p => System.IO.File.Exists(TestFileName));

                return processTestFileCommand;
            }
        }

        public DelegateCommand CancelTestCommand
        {
            get
            {
                if (cancelTestCommand == null)
                    cancelTestCommand = new DelegateCommand(p => CancelTest(), p => true);

                return cancelTestCommand;
            }
        }

        public virtual async Task<bool> Initialize() {
            return true;
        }

        protected virtual void ProcessTestFile() {}

        protected virtual void CancelTest()
        {
            if (cts != null)
            {
                BusyContent = "Cancelling...";

                try
                {
                    // Cancel is skipped if it was already requested. An ObjectDisposedException
                    // from an already disposed source is swallowed, so cancelling after a run only
                    // updates BusyContent.
                    if (!cts.IsCancellationRequested)
                        cts.Cancel();
                }
                catch (System.ObjectDisposedException)
                { }
            }
        }

        protected virtual void BrowseTestFile()
        {
            BrowseHandler browser = new BrowseHandler();
            browser.DefaultExtension = ".*";
            browser.DefaultFilter = "All Files (.*)|*.*";
            // TestFileName changes only when the dialog reports a selection, so dismissing it
            // keeps the previous file.
            if (browser.OpenFileDialog()) {
                this.TestFileName = browser.SelectedLocation;
            }
        }

        protected virtual void SendMessage(ProgressMessage message)
        {
            BusyContent = message.Text;

            // Errors always go to SendError. Other messages are prefixed with Name when it is set:
            // Name "Invoices" gives "Invoices> text".
            if (message.Type == ProgressTypes.Error)
                MessageHandler.SendError("Error Processing file: " + message.Text);
            else if (string.IsNullOrWhiteSpace(Name))
                MessageHandler.SendMessage("Processing file: " + message.Text);
            else
                MessageHandler.SendMessage(Name + "> " + message.Text);
        }

        #region wait window

        protected void ShowProgWindow()
        {
            progWindow = new ProgressDialog(null);
            progWindow.IsTopmost = true;
            progWindow.Show();
            // Closing the window shuts down this thread's dispatcher, which ends Dispatcher.Run
            // below and lets the thread exit.
            progWindow.Closed += (s, e) =>
            {
                Dispatcher.CurrentDispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
            };

            // The signal comes after progWindow is assigned, so the waiting caller can use it as
            // soon as WaitOne returns.
            _progressWindowWaitHandle.Set();

            Dispatcher.Run();
        }
        protected void InitializeProgressWindow(bool isIndeterminate, string initialText)
        {
            _progressWindowWaitHandle = new AutoResetEvent(false);

            using (EventWaitHandle progHandle = _progressWindowWaitHandle)
            {
                // WPF windows need an STA thread. Making it a background thread stops it from
                // keeping the process alive.
                Thread t = new Thread(new ThreadStart(ShowProgWindow));
                t.SetApartmentState(ApartmentState.STA);
                t.IsBackground = true;
                t.Start();

                // Blocks the caller until the window exists. The using block then disposes the
                // handle.
                _progressWindowWaitHandle.WaitOne();
            }

            // These calls run on the caller's thread, and the dialog forwards them to the window's
            // own dispatcher.
            progWindow.SetProgressBarType(isIndeterminate);
            progWindow.UpdateProgress(initialText, 0, 100);
        }

        #endregion

        #region busywindow

        bool isBusy;
        public bool IsBusy
        {
            get { return isBusy; }
            set
            {
                if (isBusy != value)
                {
                    isBusy = value;
                    OnPropertyChanged("IsBusy");
                }
            }
        }

        string busyContent;
        public string BusyContent
        {
            get { return busyContent; }
            set
            {
                if (busyContent != value)
                {
                    busyContent = value;
                    OnPropertyChanged("BusyContent");
                }
            }
        }

        #endregion

        public ISettingsObject SettingsObject
        {
            get { return selectedProfile; }
        }
    }
}
