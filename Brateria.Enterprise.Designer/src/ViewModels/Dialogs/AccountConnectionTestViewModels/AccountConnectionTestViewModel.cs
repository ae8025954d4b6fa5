/*
 * Drives the connection-test dialog: TestConnection runs a trial import on a worker thread for a
 * file-system, PST or Exchange account, and SendTestMail sends a test message using outgoing-mail
 * settings. Both route progress reports through UpdateWindow, which turns them into log lines,
 * grid rows, user rows and the first mail-folder list. The constructor fixes the grid columns by
 * account type, and CloseTest cancels whichever run last created cts. After a PST or Exchange
 * test, the collected folders go to the parent when it is the matching account view model.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.IO;

using Telerik.Windows.Controls;

using Brateria.Enterprise.Core;
using Brateria.Enterprise.Core.BaseConnectors;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.Properties;
using Brateria.Enterprise.Activities.Recognition.Engines;
using Brateria.Enterprise.Core.Handlers;
using Brateria.Enterprise.Designer.ViewModels.AccountViewModels.ConnectionTypeViewModel.MailConnection;
using Brateria.Enterprise.Activities.MailNotification.Settings;

namespace Brateria.Enterprise.Designer.ViewModels.Dialogs.AccountConnectionTestViewModels
{
    public class AccountConnectionTestViewModel : ViewModelBase
    {
        /// <summary>
        /// Connector of the latest TestConnection run; it is assigned before the run's Task.Run, so
        /// the catch blocks can disconnect it.
        /// </summary>
        protected BaseConnector conn;
        /// <summary>
        /// Replaced by each TestConnection or SendTestMail call; CloseTest cancels only the most
        /// recent one.
        /// </summary>
        public CancellationTokenSource cts;
        private string _processLog;
        private ObservableCollection<ImportInfo> _itemsList;
        private ObservableCollection<MailAccountUser> _usersList;

        /// <summary>
        /// Exchange and Pst share the mail columns and differ only in the first (user versus full
        /// PST file name), while FileSystem gets file columns. Any other type throws, and every
        /// accepted type then gets the rules and matched-container columns.
        /// </summary>
        public AccountConnectionTestViewModel(object parent, string workingFolder, AccountTypes accountType)
        {
            Parent = parent;
            WorkingFolder = workingFolder;
            GridHeaders = new List<GridHeader>();
            switch (accountType)
            {
                case AccountTypes.Exchange:
                    GridHeaders.Add(new GridHeader(Resources.AccountConnectionTestView_GridMail_Text6, nameof(ImportInfo.User)));
                    GridHeaders.Add(new GridHeader(Resources.AccountConnectionTestView_GridMail_Text7, nameof(ImportInfo.ParentMailFolder)));
                    GridHeaders.Add(new GridHeader(Resources.AccountConnectionTestView_GridMail_Text1, nameof(ImportInfo.DateReceived)));
                    GridHeaders.Add(new GridHeader(Resources.AccountConnectionTestView_GridMail_Text2, nameof(ImportInfo.From)));
                    GridHeaders.Add(new GridHeader(Resources.AccountConnectionTestView_GridMail_Text3, nameof(ImportInfo.To)));
                    GridHeaders.Add(new GridHeader(Resources.AccountConnectionTestView_GridMail_Text4, nameof(ImportInfo.Subject)));

                    break;
                case AccountTypes.Pst:
                    GridHeaders.Add(new GridHeader(Resources.AccountConnectionTestView_GridMail_Text6, nameof(ImportInfo.PstFileNameFull)));
                    GridHeaders.Add(new GridHeader(Resources.AccountConnectionTestView_GridMail_Text7, nameof(ImportInfo.ParentMailFolder)));
                    GridHeaders.Add(new GridHeader(Resources.AccountConnectionTestView_GridMail_Text1, nameof(ImportInfo.DateReceived)));
                    GridHeaders.Add(new GridHeader(Resources.AccountConnectionTestView_GridMail_Text2, nameof(ImportInfo.From)));
                    GridHeaders.Add(new GridHeader(Resources.AccountConnectionTestView_GridMail_Text3, nameof(ImportInfo.To)));
                    GridHeaders.Add(new GridHeader(Resources.AccountConnectionTestView_GridMail_Text4, nameof(ImportInfo.Subject)));

                    break;
                case AccountTypes.FileSystem:
                    GridHeaders.Add(new GridHeader(Resources.AccountConnectionTestView_GridFile_Text1, nameof(ImportInfo.DateReceived)));
                    GridHeaders.Add(new GridHeader(Resources.AccountConnectionTestView_GridFile_Text2, nameof(ImportInfo.DateCreated)));
                    GridHeaders.Add(new GridHeader(Resources.AccountConnectionTestView_GridFile_Text3, nameof(ImportInfo.FileName)));
                    GridHeaders.Add(new GridHeader(Resources.AccountConnectionTestView_GridFile_Text4, nameof(ImportInfo.FolderName)));

                    break;
                default:
                    throw new Exception("Unhandled account type: " + accountType.ToString());
            }
            GridHeaders.Add(new GridHeader(Resources.AccountConnectionTestView_GridMail_Text5, nameof(ImportInfo.RulesString)));
            // Forms the nested binding path MatchedContainer.Name.
            GridHeaders.Add(new GridHeader(Resources.AccountConnectionTestView_GridMail_Text8, nameof(ImportInfo.MatchedContainer) + "." + nameof(IActivityContainer.Name)));
        }

        #region Properties

        protected object Parent { get; set; }
        public List<GridHeader> GridHeaders { get; }
        public string ProcessLog
        {
            get { return _processLog; }
            set
            {
                _processLog = value;
                OnPropertyChanged(nameof(ProcessLog));
            }
        }
        public string WorkingFolder { get; set; }

        /// <summary>
        /// Created on first access, so bindings and UpdateWindow never see null.
        /// </summary>
        public ObservableCollection<ImportInfo> ItemsList
        {
            get
            {
                if (_itemsList == null)
                {
                    _itemsList = new ObservableCollection<ImportInfo>();
                }
                return _itemsList;
            }
        }

        public ObservableCollection<MailAccountUser> UsersList
        {
            get
            {
                if(_usersList == null)
                {
                    _usersList = new ObservableCollection<MailAccountUser>();
                }
                return _usersList;
            }
        }

        /// <summary>
        /// Set by UpdateWindow from the first List&lt;MailFolder&gt; reported; later lists are
        /// ignored while it is non-null, and it is handed to the parent after Pst or Exchange
        /// tests.
        /// </summary>
        protected internal List<MailFolder> FirstMailFolders { get; set; }

        #endregion // Properties

        #region Methods

        /// <summary>
        /// Being async void, callers cannot await this method or catch its exceptions, so errors
        /// reach the user only through UpdateWindow log lines.
        /// </summary>
        protected internal async void TestConnection(BaseAccountSettings baseAccount, bool includeRuleMatching, bool includeAllUsers = false)
        {
            // Checked first and outside the try: without an existing working folder, the test
            // stops with a popup and no connector is created.
            if (string.IsNullOrEmpty(WorkingFolder) || !Directory.Exists(WorkingFolder))
            {
                MessageHandler.SendPopupError(Resources.Message_WorkingFolderInformation_Title, Resources.Message_Error_WorkingFolderNotSet);
                return;
            }
            var account = baseAccount;
            cts = new CancellationTokenSource();
            Importer impr = new Importer(null, true);

            // Progress<T> captures the synchronization context when it is constructed, so
            // worker-thread reports are posted back to the calling thread when one is present;
            // that is where UpdateWindow changes the bound collections.
            Progress<object> progress = new Progress<object>(data => UpdateWindow(data));
            try
            {
                // The engine is unloaded before the run and again at the end of each worker
                // lambda.
                AbbyyEngine.UnloadEngine();
                switch (account.AccountType)
                {
                    case AccountTypes.FileSystem:
                        conn = new FileSystemConnector(impr, true, progress, cts.Token);
                        await Task.Run(() =>
                        {
                            // A clone of the account is imported, so the connector works on a copy
                            // of the edited settings; the list argument starts empty on every
                            // call.
                            conn.Import(ObjectCopier.Clone(account), includeRuleMatching, WorkingFolder, new List<ImportedObject>());
                            AbbyyEngine.UnloadEngine();
                        });
                        break;

                    case AccountTypes.Pst:
                        // The PST files are listed on the calling thread before Task.Run; each
                        // file is then imported in turn with user index 0 and its full path.
                        var pstFiles = impr.ListPstFiles(account, account.HostName);
                        conn = new PstConnector(impr, true, progress, cts.Token);
                        await Task.Run(() =>
                        {
                            for (int i = 0; i < pstFiles.Count; i++)
                            {
                                ((PstConnector)conn).Import(ObjectCopier.Clone(account), 0, includeRuleMatching, WorkingFolder, new List<ImportedObject>(), pstFiles[i].FullName);
                            }
                            AbbyyEngine.UnloadEngine();
                        });
                        (Parent as AccountTypePstViewModel)?.UpdateMailFolders(FirstMailFolders);

                        break;

                    case AccountTypes.Exchange:
                        conn = MailConnectorFactory.Create(account, impr, true, progress, cts.Token);
                        await Task.Run(() =>
                        {
                            // Only enabled users are imported, and without includeAllUsers the
                            // loop stops after the first enabled one. Example: for users
                            // [disabled, enabled, enabled], includeAllUsers false imports index 1
                            // only, while true imports indexes 1 and 2.
                            for (int i = 0; i < account.MailAccountUsers.Count; i++)
                            {
                                if (account.MailAccountUsers[i].Enabled)
                                {
                                    ((BaseMailConnector)conn).Import(ObjectCopier.Clone(account), i, includeRuleMatching, WorkingFolder, new List<ImportedObject>());
                                    if (!includeAllUsers)
                                    {
                                        break;
                                    }
                                }
                            }
                            AbbyyEngine.UnloadEngine();
                        });
                        (Parent as AccountTypeMailViewModel)?.UpdateMailFolders(FirstMailFolders);
                        break;
                    default:
                        // Thrown inside the try, so it ends in the general catch and appears in
                        // the log as "Error: Unhandled account type: ...".
                        throw new Exception("Unhandled account type: " + account.AccountType.ToString());
                }

                UpdateWindow("Connection test finished!");
            }
            catch (OperationCanceledException)
            {
                // This branch runs only when the connector or importer observes cts.Token and
                // throws; the connector is then disconnected and the log records the cancel.
                conn?.Disconnect();
                UpdateWindow("Connection test cancelled!");
            }
            catch (Exception ex)
            {
                UpdateWindow("Error: " + ex.Message);
                conn?.Disconnect();
            }
        }

        /// <summary>
        /// Runs Importer.SendTestMail on a worker thread with a fresh token source, so CloseTest
        /// can cancel it, and progress goes to UpdateWindow as in TestConnection. A cancel adds
        /// nothing to the log; other errors are logged as "Error: " plus the message.
        /// </summary>
        protected internal async void SendTestMail(OutgoingMailSettings OutgoingMailSettings, string OutgoingMailTestTo)
        {
            try
            {
                cts = new System.Threading.CancellationTokenSource();
                Importer impr = new Importer(null, true);

                Progress<object> progress = new Progress<object>(data => UpdateWindow(data));
                await Task.Run(() =>
                {
                    impr.SendTestMail(OutgoingMailSettings, OutgoingMailTestTo, cts.Token, progress);
                });
            }
            catch (OperationCanceledException)
            {
                conn?.Disconnect();
            }
            catch (Exception ex)
            {
                UpdateWindow("Error: " + ex.Message);
                conn?.Disconnect();
            }
        }

        /// <summary>
        /// Accepts either a ProgressMessage wrapper or a raw payload. Plain strings are logged with
        /// an HH:mm:ss prefix to both ProcessLog and MessageHandler, and raw values are routed by
        /// type: ImportInfo to ItemsList, MailAccountUser to UsersList, and the first
        /// List&lt;MailFolder&gt; to FirstMailFolders.
        /// </summary>
        private void UpdateWindow(object message)
        {
            if (message is ProgressMessage)
            {
                var progress = message as ProgressMessage;
                // These two types go to the log and to MessageHandler. Other wrapper types are
                // handled only when their type is Item.
                if((progress.Type == ProgressTypes.Error)
                    || (progress.Type == ProgressTypes.Message)){
                    // ProcessLog grows as one string, and each appended line raises a change
                    // notice through its setter.
                    ProcessLog += DateTime.Now.ToString("HH:mm:ss") + " : " + progress.Text + Environment.NewLine;
                    MessageHandler.SendMessage(DateTime.Now.ToString("HH:mm:ss") + " : " + progress.Text);
                }
                else if (progress.Type == ProgressTypes.Object) 
                { 
                    if (progress.Object is ImportInfo x)
                    {
                        ItemsList.Add(x);
                        // ObservableCollection already signals the add; this extra notice
                        // re-raises the property itself.
                        OnPropertyChanged(nameof(ItemsList));
                    }
                    if(progress.Object is MailAccountUser){
                        UsersList.Add(progress.Object as MailAccountUser);
                        OnPropertyChanged(nameof(UsersList));
                    }

                    if ((progress.Object is List<MailFolder>) && (FirstMailFolders == null))
                    {
                        FirstMailFolders = progress.Object as List<MailFolder>;
                    }
                }
            }
            // Raw payloads are tested independently of the wrapper branch above, for reporters
            // that send objects or strings directly.
            if (message is ImportInfo importInfo)
            {
                ItemsList.Add(importInfo);
                OnPropertyChanged(nameof(ItemsList));
            }
            if (message is MailAccountUser)
            {
                UsersList.Add(message as MailAccountUser);
                OnPropertyChanged(nameof(UsersList));
            }
            if (message is string)
            {
                ProcessLog += DateTime.Now.ToString("HH:mm:ss") + " : " + message + Environment.NewLine;
                MessageHandler.SendMessage(DateTime.Now.ToString("HH:mm:ss") + " : " + message);
            }
            if ((message is List<MailFolder>) && (FirstMailFolders == null))
            {
                FirstMailFolders = message as List<MailFolder>;
            }

        }

        /// <summary>
        /// Does nothing when no test has started, because cts is then null; the running work stops
        /// only where it checks the token.
        /// </summary>
        internal void CloseTest()
        {
            cts?.Cancel();
        }
        #endregion // Methods
    }
}
