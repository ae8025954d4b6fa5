/*
 * Runs the batch import page. After the first render it checks the user's module right, loads the
 * user's projects and builds the view model. The file-input handlers turn chosen browser files
 * into FileUploadItem rows and block uploading when any file is zero bytes. UploadFiles validates
 * the project, account, fields, description, workflow and selection, then creates a batch. It
 * uploads the selected files one by one while a timer refreshes the UI, and finally commits.
 * FilesList, SelectedFileItems and ViewModel are shared between these steps, and ViewModel must
 * exist before UploadFiles runs.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using System.Collections.Generic;
using System.Security.Claims;
using Microsoft.Extensions.DependencyInjection;
using Brateria.Enterprise.Portal.Services;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Portal.Data.ImportBatch;
using Brateria.Enterprise.Portal.Data.ImportBatch.FieldsViewModels;

namespace Brateria.Enterprise.Portal.Pages
{
    public class ImportBatchModel : CompBase<Index>, IAsyncDisposable
    {
        [Inject]
        private IServiceScopeFactory ScopeFactory { get; set; }

        [Inject]
        private ModalService ModalService { get; set; }

        [CascadingParameter]
        private Task<AuthenticationState> AuthenticationStateTask { get; set; }

        /// <summary>
        /// Holds the rows shown in the grid. It is null until the first selection. HandleSelection
        /// replaces it with a new list, and a successful upload replaces it with an empty list.
        /// </summary>
        internal List<FileUploadItem> FilesList { get; set; }

        protected ImportBatchViewModel ViewModel { get; set; }

        internal Telerik.Blazor.Components.TelerikGrid<FileUploadItem> GridReference { get; set; }

        /// <summary>
        /// Holds the rows to upload. HandleSelection sets it to the whole FilesList, so every row,
        /// including rows appended earlier, starts out selected.
        /// </summary>
        internal IEnumerable<FileUploadItem> SelectedFileItems { get; set; } = Enumerable.Empty<FileUploadItem>();

        /// <summary>
        /// Starts true and turns false only after a selection that contains no zero-byte file.
        /// </summary>
        internal bool CannotUpload { get; set; } = true;

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            await base.OnAfterRenderAsync(firstRender);

            // Setup runs only once, after the first render; later renders skip it.
            if (!firstRender)
            {
                return;
            }

            try
            {
                var user = (await AuthenticationStateTask).User;

                // The services come from a scope created here, which is disposed when the using
                // block ends. The view model gets ScopeFactory so it can create scopes of its own
                // later.
                using (var scope = ScopeFactory.CreateScope())
                {
                    var securityService = scope.ServiceProvider.GetService<SecurityService>();
                    var svcProjects = scope.ServiceProvider.GetService<ProjectManager>();

                    var cg = await securityService.LoadClaims(user);

                    // A missing view right throws, and the catch below turns this into the
                    // initialization error message.
                    if (!cg.HasModuleView(Modules.ImportBatch))
                    {
                        throw new UnauthorizedAccessException();
                    }

                    var projects = await svcProjects.GetAllProjectsByUserAsync(cg);
                    // When there are no projects, ViewModel stays null and no re-render is
                    // requested.
                    if (projects is null)
                    {
                        return;
                    }

                    this.ViewModel = new ImportBatchViewModel(
                        projects,
                        this.ModalService,
                        this.ScopeFactory,
                        cg)
                    {
                        StateHasChanged = () => InvokeAsync(() => { this.StateHasChanged(); }),
                        SendMessageAction = (title, message, prms) => this.SendMessage(message, prms, title),
                        SendErrorAction = (title, message, prms) => this.SendError(message, prms, title),
                        Localize = this.Localize
                    };
                }

                // A re-render is needed here because changing ViewModel inside OnAfterRenderAsync
                // does not render again by itself.
                this.StateHasChanged();
            }
            catch (Exception ex)
            {
                LogError(ex, "ImportBatch initialization failed");
                this.SendError("Message_Error_Role_Initializing");
            }
        }

        internal async Task HandleSelectionNew(InputFileChangeEventArgs args)
        {
            // At most 2000 files are accepted; choosing more makes GetMultipleFiles throw.
            await this.HandleSelection(args.GetMultipleFiles(2000));
        }

        internal async Task HandleSelectionAppend(InputFileChangeEventArgs args)
        {
            await this.HandleSelection(args.GetMultipleFiles(2000), isClearSelected: false);
        }

        internal async Task HandleSelectionImmediate(InputFileChangeEventArgs args)
        {
            await this.HandleSelection(args.GetMultipleFiles(2000), isUploadImmediate: true);
        }

        internal async Task<bool> HandleSelection(IReadOnlyList<IBrowserFile> files, bool isUploadImmediate = false, bool isClearSelected = true)
        {
            // The list starts empty when clearing or when no list exists yet; otherwise it starts
            // as a copy of the current rows. For example, 3 existing rows plus 2 new files gives 5
            // rows when appending and 2 when clearing.
            var fileUploadItems = isClearSelected || this.FilesList is null
                ? new List<FileUploadItem>()
                : new List<FileUploadItem>(this.FilesList);
            if (isClearSelected)
            {
                // The old list is cleared in place, so any other reference to that list object
                // also sees it empty.
                this.FilesList?.Clear();
            }

            // Check for 0 byte files
            List<string> emptyFiles = [];
            List<FileUploadItem> addedFiles = [];
            foreach (var file in files)
            {
                var fileItem = new FileUploadItem { Entry = file };
                fileUploadItems.Add(fileItem);
                // Zero-byte files still get a row, so they show in the grid, but their names are
                // collected for the error message.
                if (file.Size == 0)
                {
                    emptyFiles.Add(file.Name);
                }
                addedFiles.Add(fileItem);
            }

            FilesList = fileUploadItems;
            this.SelectedFileItems = this.FilesList;

            // Any empty file sets the flag, reports the names and returns false before an
            // immediate upload can start.
            CannotUpload = emptyFiles.Any();
            if (CannotUpload)
            {
                this.SendError("Message_Empty_Files", string.Join(", ", emptyFiles));
                return false;
            }

            if (isUploadImmediate)
            {
                await UploadFiles();
            }

            return true;
        }

        internal async Task<bool> UploadFiles()
        {
            // The counter is the 1-based attachment number passed to UploadDocument. On an
            // unexpected exception, its value names the file that was being processed.
            var counter = 1;
            // The flag is set before validation; the outer finally resets it, even after an early
            // return.
            this.ViewModel.IsUploading = true;
            try
            {
                if (string.IsNullOrWhiteSpace(this.ViewModel.SelectedProject) || string.IsNullOrWhiteSpace(this.ViewModel.SelectedAccount))
                {
                    this.SendError("Error_NoProcess");
                    return false;
                }
                bool isValidFields = true;
                // Every field is validated, without stopping at the first failure, so each field
                // updates its own valid state.
                foreach (ImportFieldBaseViewModel field in this.ViewModel.FieldsViewModel.Fields)
                {
                    field.ValidateField();
                    if (!field.IsValid)
                        isValidFields = false;
                }

                if (!isValidFields)
                {
                    this.SendError("Error_InvalidFields");
                    return false;
                }

                // The description is checked after invalid path characters are removed, so a
                // description made only of such characters counts as missing.
                if (string.IsNullOrWhiteSpace(this.ViewModel.RemoveInvalidPathChars(this.ViewModel.BatchDescription)))
                {
                    this.SendError("Error_NoDescription");
                    return false;
                }

                var workflow = this.ViewModel.SelectedWorkflow;
                if (string.IsNullOrWhiteSpace(this.ViewModel.RemoveInvalidPathChars(workflow)))
                {
                    this.SendError("Error_NoWorkflow");
                    return false;
                }

                var selectedFileItems = SelectedFileItems.ToList();
                if (this.FilesList is null || !selectedFileItems.Any())
                {
                    this.SendError("Error_NoFiles");
                    return false;
                }

                // This repeats the empty-file check because SelectedFileItems may differ from the
                // list that HandleSelection checked.
                if (selectedFileItems.Any(f => f.Size == 0))
                {
                    this.SendError("Error_EmptyFiles");
                    return false;
                }

                // File Validation complete: Create a new batch
                if (!await this.ViewModel.CreateBatch(selectedFileItems.Count, [.. selectedFileItems.Select(p => p.Name)]))
                {
                    // A failed CreateBatch returns false with no message sent from here.
                    return false;
                }

                // The state of every row is reset, and then only the rows being uploaded are
                // marked selected.
                foreach (var file in this.FilesList)
                {
                    file.IsSelected = false;
                    file.ErrDesc = "";
                    file.IsFinished = false;
                    file.UploadedBytes = 0;
                }

                selectedFileItems.ForEach(p => { p.IsSelected = true; });

                // The timer callback runs on the thread pool, and InvokeAsync brings the re-render
                // back to the component's context. The timer is created with no schedule and is
                // started just below.
                Timer progressTimer = new(_ => InvokeAsync(() => { StateHasChanged(); }));
                try
                {
                    // Start a timer to update the UI every 500ms
                    progressTimer.Change(TimeSpan.FromMilliseconds(500), TimeSpan.FromMilliseconds(500));

                    foreach (var file in selectedFileItems)
                    {
                        // Returning here still disposes the timer and resets IsUploading through
                        // the finally blocks.
                        if (this.ViewModel.Cts is null)
                        {
                            return false;
                        }
                        // Cancellation is checked before each file and once more before the
                        // commit. The resulting OperationCanceledException reaches the catch
                        // below, which cancels the batch.
                        this.ViewModel.Cts.Token.ThrowIfCancellationRequested();

                        file.ErrDesc = null; // Reset any previous error message

                        // Perform file upload
                        await this.ViewModel.UploadDocument(file, counter);

                        // The counter moves on only after a file uploads without throwing.
                        file.IsFinished = true;
                        counter++; // attachment number
                    }

                    this.ViewModel.Cts.Token.ThrowIfCancellationRequested();

                    // Batch Job Final Status
                    var totalDocsUploaded = await this.ViewModel.CommitProcess();

                    // The count returned by CommitProcess fills the translated upload message.
                    ModalService.ShowPopupMessage(
                        this.GetTranslation("Message_Uploaded_Title"),
                        string.Format(this.GetTranslation("Message_Uploaded"), totalDocsUploaded)
                    );

                    // After success, the grid is emptied and the description cleared, ready for a
                    // new batch.
                    this.FilesList = [];
                    this.SelectedFileItems = this.FilesList;
                    this.ViewModel.BatchDescription = "";
                }
                finally
                {
                    if (progressTimer is not null)
                    {
                        // DisposeAsync completes only after timer callbacks already queued have
                        // finished, so no timer refresh runs after this point.
                        await progressTimer.DisposeAsync();
                    }
                }

                return true;
            }
            catch (OperationCanceledException)
            {
                await ViewModel.CancelBatch();
                this.SendError("Error_Cancelled");
                return false;
            }
            catch (Exception ex)
            {
                LogError(ex, "UploadFiles failed");
                // The attachment number reached so far is passed as the message parameter.
                this.SendError("Error_Upload", counter.ToString());
            }
            finally
            {
                this.ViewModel.IsUploading = false;
                // The final re-render shows IsUploading as false.
                await InvokeAsync(StateHasChanged);
            }

            // Only the general exception path reaches this line.
            return false;
        }

        protected override void Dispose(bool disposing)
        {
            if (this.isDisposed)
            {
                return;
            }

            base.Dispose(disposing);

            // The view model is released synchronously, and then the references are dropped.
            this.ViewModel?.Dispose();
            this.ViewModel = null!;

            this.FilesList?.Clear();
            this.FilesList = null!;

            this.ModalService?.Close();
            this.ModalService = null!;

            this.isDisposed = true;
        }

        public async ValueTask DisposeAsync()
        {
            // Async cleanup of the view model runs first, then the synchronous Dispose(false).
            await DisposeAsyncCore();
            Dispose(false);
            GC.SuppressFinalize(this);
        }

        protected virtual async ValueTask DisposeAsyncCore()
        {
            if (this.ViewModel != null)
            {
                await this.ViewModel.DisposeAsync().ConfigureAwait(false);
            }
        }
    }
}
