/*
 * Drives the batch-import page, from the cascading choice of project, account and workflow through
 * to uploading a batch of files with UploadBatchService. Choosing a project fills AccountsList
 * from that project's active, API-visible accounts, and choosing an account fills WorkflowsList
 * from the workflows linked to that account's GUID. A list with a single option is chosen
 * automatically, and changes at the workflow level regenerate the import fields. An upload runs
 * CreateBatch first, which logs the batch start and keeps the process as ActiveBatch.
 * UploadDocument then runs once per file and writes the file plus a numbered JSON descriptor, and
 * CommitProcess reloads those descriptors in order, writes batch.json and commits the batch.
 */
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Components.Forms;
using Newtonsoft.Json;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Json;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Portal.Data.ImportBatch.FieldsViewModels;
using Brateria.Enterprise.Portal.Extensions;
using Brateria.Enterprise.Portal.Pages;
using Index = Brateria.Enterprise.Portal.Pages.Index;
using Brateria.Enterprise.Portal.Services;
using Brateria.Enterprise.Processing.Contracts;
using System.Collections.ObjectModel;


namespace Brateria.Enterprise.Portal.Data.ImportBatch
{
    public class ImportBatchViewModel : IDisposable, IAsyncDisposable
    {
        #region services
        internal ModalService ModalService { get; set; }

        internal SpinnerService SpinnerService { get; set; }

        /// <summary>
        /// The page assigns these delegates after construction; SendMessage and SendError allow
        /// them to be null, but UploadDocument and SendSpinnerMessage call StateHasChanged
        /// directly, so it must be assigned before an upload.
        /// </summary>
        internal Action StateHasChanged { get; set; }

        internal Action<string, string, string[]> SendMessageAction { get; set; }

        internal Action<string, string, string[]> SendErrorAction { get; set; }

        internal IStringLocalizer<Index> Localize { get; set; }
        /// <summary>
        /// Each service call opens its own scope, so every UploadBatchService instance lives only
        /// for that one operation.
        /// </summary>
        private readonly IServiceScopeFactory scopeFactory;
        #endregion

        #region properties

        private ClaimsGroup ClaimsGroup { get; set; }

        public ObservableCollection<string> AccountsList { get; } = [];

        public ObservableCollection<string> WorkflowsList { get; } = [];

        /// <summary>
        /// CreateBatch creates this token source; InitializeCancelBatch and UploadDocument use it,
        /// so CreateBatch must run before either of them.
        /// </summary>
        internal CancellationTokenSource? Cts { get; set; }

        /// <summary>
        /// DisposeAsyncCore reads this flag to decide whether the active batch has to be cancelled
        /// on disposal.
        /// </summary>
        internal bool IsUploading { get; set; }

        private IEnumerable<Projects> Projects { get; set; }

        private int FileCount { get; set; }

        public ImportFieldsViewModel FieldsViewModel { get; set; }

        public List<ExternalProcessInfo> SelectedItems
        {
            get
            {
                // The list is created lazily; Dispose clears it and nulls the field, and a later
                // read creates a new empty list.
                selectedItems ??= new List<ExternalProcessInfo>();
                return selectedItems;
            }
        }

        public List<string> ProjectsList
        {
            get
            {
                // The name list is built from Projects on the first read and then cached, so later
                // reads return the same list.
                if (projectsList == null)
                {
                    projectsList = [];
                    foreach (var project in Projects)
                    {
                        projectsList.Add(project.Name);

                    }
                }
                return projectsList;
            }
        }

        public string? SpinnerMessage { get; set; }

        #region constructor

        public ImportBatchViewModel(IEnumerable<Projects> projects, ModalService modalService, IServiceScopeFactory scopeFactory, ClaimsGroup cg)
        {
            ClaimsGroup = cg;
            ModalService = modalService;
            Projects = projects;
            this.scopeFactory = scopeFactory;
            FieldsViewModel = new ImportFieldsViewModel(this);
            // A single project is preselected, and through the setter this cascades to accounts
            // and possibly to workflows. FieldsViewModel is created first because the cascade can
            // reach GenerateFields, and because StateHasChanged is still unset, its
            // null-conditional call does nothing here.
            if (projects.Count() == 1) SelectedProject = projects.First().Name;

        }


        #endregion

        #region   prop events

        public string? SelectedProject
        {
            get => selectedProject;
            set
            {
                // Assigning the same project does nothing; any change clears both dependent lists
                // before they are refilled.
                if (selectedProject != value)
                {
                    selectedProject = value;
                    // UI Update
                    AccountsList.Clear();
                    WorkflowsList.Clear();
                    // First throws InvalidOperationException when no project has this name, so
                    // only names taken from ProjectsList are expected.
                    if (selectedProject != null)
                    {
                        // Populate next ComboBox.
                        foreach (var account in Projects.First(p => p.Name == value).Accounts.Where(p => p.IsActive && p.IsApiVisible))
                        {
                            AccountsList.Add(account.Name);
                        }

                        // A single account is selected automatically, which runs the account
                        // setter and fills the workflows in turn.
                        if (AccountsList.Count() == 1)
                            SelectedAccount = AccountsList[0];

                    }
                    StateHasChanged?.Invoke();
                }
            }
        }

        public string? SelectedAccount
        {
            get => selectedAccount;
            set
            {
                if (selectedAccount != value)
                {
                    selectedAccount = value;
                    // UI Update
                    WorkflowsList.Clear();
                    if (selectedProject != null && selectedAccount != null)
                    {
                        // Populate next ComboBox.
                        var acc = Projects.First(p => p.Name == selectedProject).Accounts.First(p => p.IsActive && p.IsApiVisible && p.Name.Equals(selectedAccount));
                        // The account was found by exact, case-sensitive name among the active,
                        // API-visible accounts; its GUID string is then matched against each
                        // workflow's AccountGuids.
                        var accountGuid = acc.AccountGuid.ToString();
                        foreach (var workflow in Projects.First(p => p.Name == selectedProject).Workflows.Where(p => p.IsActive && p.IsApiVisible && p.AccountGuids.Contains(accountGuid)))
                        {
                            WorkflowsList.Add(workflow.Name);
                        }

                        // A single workflow is selected automatically, and its setter regenerates
                        // the fields; with no workflow or several, the fields are regenerated here
                        // from an empty list.
                        if (WorkflowsList.Count() == 1)
                            SelectedWorkflow = WorkflowsList[0];
                        else
                        {
                            var fields = new List<ApiImportField>();


                            FieldsViewModel.GenerateFields(fields);


                        }
                    }
                    StateHasChanged?.Invoke();
                }
            }
        }
        public string? SelectedWorkflow
        {
            get => selectedWorkflow;
            set
            {
                // Unlike the other setters there is no equality check, so every assignment
                // regenerates the fields, and no StateHasChanged call is made.
                selectedWorkflow = value;


                var fields = new List<ApiImportField>();

                FieldsViewModel.GenerateFields(fields);
            }
        }
        public string? BatchDescription { get; set; }

        private BaseDocumentProcess? ActiveBatch { get; set; }

        #endregion
        #endregion

        #region upload

        /// <summary>
        /// Create batch job
        /// </summary>
        /// <param name="priority"></param>
        /// <param name="expectedDocumentCollection"></param>
        /// <returns></returns>
        internal async Task<bool> CreateBatch(int priority, List<string> expectedDocumentCollection)
        {
            // Each batch gets its own token source, which the file copies in UploadDocument
            // observe; FileCount, set next, supplies the total shown in the per-file spinner text.
            Cts = new CancellationTokenSource();

            // File count
            FileCount = expectedDocumentCollection.Count;

            // License
            LicenseSettings.Servers = [];

            var messageId = Guid.NewGuid();

            var docProcess = new BaseDocumentProcess { IndexInMessageCollection = 0, };

            var import_time = DateTime.Now;


            // Subject, folder names and the process tag all use the description stripped of
            // characters that are invalid in file names, or an empty string when the description
            // is blank.
            var import = new ImportInfo(ImportObjectTypes.Batch)
            {
                Subject = RemoveInvalidPathChars(BatchDescription),
                FolderName = RemoveInvalidPathChars(BatchDescription),
                FolderNameFull = RemoveInvalidPathChars(BatchDescription),
                DateCreated = import_time,
                DateReceived = import_time,
            };
            docProcess.ExpectedDocumentCollection = expectedDocumentCollection;
            docProcess.StartDownloadTime = import_time;
            docProcess.StartProcessTime = import_time;
            docProcess.Info = import;
            docProcess.ProcessTagDescription = RemoveInvalidPathChars(BatchDescription);
            // ImportInfo is handed this same list instance, so the field values added below appear
            // in both ImportInfo and the process.
            docProcess.ImportBatchFields = [];

            import.ImportFields = docProcess.ImportBatchFields;


            foreach (var field in FieldsViewModel.Fields)
            {
                import.ImportFields.Add(new ImportField(field.Name, field.Value));
            }

            // Project and account names match case-insensitively here, unlike in the setters.
            // Single throws when no active, API-visible workflow of the account has the selected
            // name, or when more than one does.
            var project = Projects.First(p => p.Name.Equals(SelectedProject, StringComparison.OrdinalIgnoreCase));
            var account = project.Accounts.First(p => p.IsActive && p.IsApiVisible && p.Name.Equals(SelectedAccount, StringComparison.OrdinalIgnoreCase));
            var workflow = project.Workflows.Single(p =>
            {
                if (p.IsActive && p.IsApiVisible)
                {
                    if (p.AccountGuids.Contains(account.AccountGuid.ToString()))
                    {
                        return p.Name.Equals(SelectedWorkflow, StringComparison.OrdinalIgnoreCase);
                    }
                }
                return false;
            });


            // The scope, and with it the resolved service, is disposed when the method returns.
            using var serviceScope = scopeFactory.CreateScope();
            var uploadBatchService = serviceScope.ServiceProvider.GetService<UploadBatchService>();

            // Creation info is attached and the process is kept as ActiveBatch only after the
            // service reports a logged start; otherwise an exception is thrown, so the method
            // either returns true or throws.
            if (await uploadBatchService.LogStartImportBatch(docProcess, messageId, account.Id, workflow.Id, ClaimsGroup))
            {
                //create creation info
                var creationInfo = new CreationInfo
                {
                    CreationDate = DateTime.Now,
                    CreationIdpTenantId = ClaimsGroup.User.TenantId,
                    CreationUsername = ClaimsGroup.User.UserName,
                    CreationUserGroups = ClaimsGroup.Groups.Select(p => p.Key).ToList()
                };

                docProcess.CreationInfo = creationInfo;

                ActiveBatch = docProcess;
                return true;
            }
            throw new Exception("fail");
        }

        /// <summary>
        /// This strips invalid characters rather than rejecting them, then trims the result; for
        /// example "Q1/Report " becomes "Q1Report", because '/' is an invalid file-name character.
        /// </summary>
        protected internal string RemoveInvalidPathChars(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "";
            var sb = "";
            var invalid = Path.GetInvalidFileNameChars();

            foreach (char c in s)
            {
                if (!invalid.Contains(c)) sb = $"{sb}{c}";
            }

            return sb.Trim();
        }

        /// <summary>
        /// cancel batch process
        /// </summary>
        /// <returns></returns>
        internal async Task<bool> CancelBatch()
        {

            using var serviceScope = scopeFactory.CreateScope();
            var uploadBatchService = serviceScope.ServiceProvider.GetService<UploadBatchService>();

            // The message folder is deleted only when the service reports that the cancel
            // succeeded; the null-conditional call allows ActiveBatch to be null.
            bool result = await uploadBatchService.CancelBatch(ActiveBatch, ClaimsGroup);
            if (result)
            {
                ActiveBatch?.DeleteMsgFolder(false, false);
            }

            return true;

        }
        internal void InitializeCancelBatch()
        {

            // Cancelling signals the token passed to the file copy that is running in
            // UploadDocument, and the spinner text is updated right away.
            Cts.Cancel();
            SendSpinnerMessage("Message_Spinner_Cancelling", null);
        }


        /// <summary>
        /// Upload Document
        /// </summary>
        /// <param name="file"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        internal async Task<bool> UploadDocument(FileUploadItem file, int index)
        {
            // The index is shown as given against FileCount; for example, index 2 of 5 expected
            // files fills the message with "2" and "5".
            SendSpinnerMessage("Message_Spinner_Files", [index.ToString(), FileCount.ToString()]);
            var docProcess = ActiveBatch;

            //document
            if (HasInvalidPathChars(file.Name))
            {
                // Unlike RemoveInvalidPathChars, a bad file name is rejected here rather than
                // cleaned.
                throw new Exception($"File '{file.Name}' contains invalid characters");
            }


            var newMedia = new List<Medium>();
            var extension = Path.GetExtension(file.Name);
            // A file without an extension is stored with ".none" so that the attachment still gets
            // a suffix.
            if (string.IsNullOrEmpty(extension)) extension = ".none";
            // cntDoc is one more than the entries already in the attachment folder; for example,
            // two existing entries give "3.pdf" and "3.json". CommitProcess expects these numbers
            // to run from 1 in expected-document order, so files have to be uploaded one at a time
            // in that order.
            var cntDoc = new DirectoryInfo(docProcess.AttachmentWorkingFolder).GetFileSystemInfos().Count() + 1;

            var sAttName = Path.Combine(docProcess.AttachmentWorkingFolder, $"{cntDoc}{extension}");
            file.Progress = 50;

            await using var fileStream = new FileStream(sAttName, FileMode.Create);
            // The read limit is 2147483648 bytes (2 GiB), so a larger file makes the browser
            // stream fail, and the copy stops when Cts is cancelled.
            await file.Entry.OpenReadStream(2147483648L).CopyToAsync(fileStream, Cts.Token);

            file.Progress = 100;
            StateHasChanged();


            newMedia.Add(new Medium(sAttName));

            // The descriptor keeps the original file name, which CommitProcess compares against
            // the expected name at the same position.
            var wdoc = new WorkflowDocument(file.Name, newMedia.First()) { Media = newMedia, };

            var serializer = BrateriaJsonSerializer.CreateCompact(TypeNameHandling.Auto);
            // The descriptor is written to the API import folder as "{cntDoc}.json", numbered like
            // its attachment.
            using (StreamWriter sw = new StreamWriter(Path.Combine(docProcess.ApiImportFolder, $"{cntDoc}.json")))
            using (JsonWriter writer = new JsonTextWriter(sw))
            {
                serializer.Serialize(writer, wdoc);
            }


            return true;
        }

        public async Task<int> CommitProcess()
        {
            SendSpinnerMessage("Message_Spinner_Commit", null);

            var serializer = BrateriaJsonSerializer.CreateCompact(TypeNameHandling.Auto);

            var docProcess = ActiveBatch;
            // The counter walks the descriptor files in the same order as
            // ExpectedDocumentCollection, starting at 1 to match UploadDocument's numbering.
            var counter = 1;
            foreach (var docName in docProcess.ExpectedDocumentCollection)
            {
                // read json
                using (StreamReader sr = File.OpenText(Path.Combine(docProcess.ApiImportFolder, $"{counter}.json")))
                {
                    var wd = (WorkflowDocument)serializer.Deserialize(sr, typeof(WorkflowDocument));
                    // Names match case-insensitively; a descriptor whose name differs, or a
                    // missing JSON file, stops the commit with an exception before batch.json is
                    // written.
                    if (wd.OriginalFileName.Equals(docName, StringComparison.OrdinalIgnoreCase))
                    {
                        //File was imported
                        docProcess.OriginalImportedFiles.Add(ObjectCopier.Clone(wd));
                        // The document is recorded in OriginalImportedFiles through
                        // ObjectCopier.Clone and also added as a child of the import info.
                        docProcess.Info.Children.Add(wd);

                    }
                    else { throw new Exception($"Document {counter} - {docName} of batch {docProcess.Id} is missing."); }

                }
                counter++;

            }
            //write batch json
            var batchJsonName = Path.Combine(docProcess.ApiImportFolder, "batch.json");
            // batch.json is written only after every child has been attached, so it holds the full
            // document list.
            using (StreamWriter sw = new StreamWriter(batchJsonName))
            using (JsonWriter writer = new JsonTextWriter(sw))
            {
                serializer.Serialize(writer, docProcess);
            }


            using var serviceScope = scopeFactory.CreateScope();
            var uploadBatchService = serviceScope.ServiceProvider.GetService<UploadBatchService>();
            // The commit uses its own fresh service scope, and the service's integer result is
            // returned unchanged.
            var commitResult = await uploadBatchService.CommitProcess(ActiveBatch, ClaimsGroup);


            return commitResult;

        }

        /// <summary>
        /// checks the filename for invalid characters
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        private bool HasInvalidPathChars(string s)
        {
            var invalid = Path.GetInvalidFileNameChars();

            foreach (char c in s)
            {
                if (invalid.Contains(c)) return true;
            }

            return false;
        }

        public string GetTranslation(string text)
        {
            return Localize[text];
        }

        /// <summary>
        /// Send message
        /// </summary>
        /// <param name="title"></param>
        /// <param name="message"></param>
        internal void SendMessage(string message, string[] parameters = null, string title = "")
        {
            SendMessageAction?.Invoke(title, message, parameters);

        }

        /// <summary>
        /// send error message
        /// </summary>
        /// <param name="message"></param>
        internal void SendError(string message, string[] parameters = default, string title = "")
        {
            SendErrorAction?.Invoke(title, message, parameters);

        }



        private void SendSpinnerMessage(string s, string[] values)
        {


            if (values != null)
            {
                // The translated text serves as a format template; for example, a template with
                // {0} and {1} receives the file index and the file count.
                SpinnerMessage = string.Format(GetTranslation(s), values);

            }
            else SpinnerMessage = GetTranslation(s);


            StateHasChanged();
        }

        #endregion
        #region dispose
        //https://learn.microsoft.com/de-de/dotnet/standard/garbage-collection/implementing-disposeasync?source=recommendations
        /// <summary>
        /// Synchrones Dispose
        /// </summary>
        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);        // dieses Objekt nicht mehr im GC führen

        }

        /// <summary>
        /// Asynchrones Dispose
        /// </summary>
        /// <returns></returns>
        public async ValueTask DisposeAsync()
        {

            // DisposeAsyncCore already runs Dispose(true), so the following Dispose(false) returns
            // at once because the flag is already set.
            await DisposeAsyncCore();
            Dispose(false);
            GC.SuppressFinalize(this);        // dieses Objekt nicht mehr im GC führen
        }

        private bool isDisposed = false;
        private List<ExternalProcessInfo>? selectedItems;
        private List<string>? projectsList;
        private string? selectedProject;
        private string? selectedAccount;
        private string? selectedWorkflow;

        protected virtual void Dispose(bool disposing)
        {
            // verhindert Mehrfachaufruf
            if (isDisposed) return;

            // Only managed references are released; nulling the delegates detaches the page's
            // callbacks from this object.
            if (disposing)
            {
                // Managed Resources freigeben
                SelectedItems?.Clear();
                // SelectedItems is read through its getter, which creates the list if it is
                // absent, before the field is nulled.
                selectedItems = null;

                //delegates
                StateHasChanged = null;
                SendMessageAction = null;
                SendErrorAction = null;

                //Disposable
                ModalService = null;
                SpinnerService = null;
                Localize = null;

                // cancellation token
                Cts?.Dispose();
                // The token source is disposed and cleared, so cancelling afterwards needs a new
                // CreateBatch.
                Cts = null;
            }

            // und am Ende das Flag setzen
            isDisposed = true;
        }


        protected virtual async ValueTask DisposeAsyncCore()
        {
            // uploaded files lassen sich nicht asynchron löschen
            if (IsUploading)
            {
                // A batch still flagged as uploading is cancelled through the service, and its
                // folder is removed on success, before the synchronous cleanup runs.
                await CancelBatch();
            }

            Dispose(true);
        }
        #endregion
    }
}
