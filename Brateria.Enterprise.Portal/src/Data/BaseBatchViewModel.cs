/*
 * Base view model for a batch page that shows a workflow's documents as an observable list of tree
 * view models and keeps that list in the same order as the document process's Attachments. It
 * handles paging, previous and next navigation, search-match navigation, bulk selection and a
 * cut-and-paste reorder mode. It loads and saves per-medium OCR results through export files,
 * streams files to the browser through JS interop and retries file operations. It also resolves
 * the settings profile of the current workflow activity. Derived classes supply DocProcess,
 * CurrentDocument, CurrentDocumentViewer and the abstract hooks, and the page supplies the
 * StateHasChanged, message and navigation callbacks this class invokes. ProcessId falls back to
 * the current document's process, is stamped on every log line and names the process in settings
 * errors.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Portal.Data.Shared.StructureViewModels;
using Brateria.Enterprise.Portal.Data.Validation.FieldsViewModels;
using Brateria.Enterprise.Portal.Data.ZoneSelection.StructureViewModels;
using Brateria.Enterprise.Portal.Pages;
using Brateria.Enterprise.Portal.Services;
using Brateria.Enterprise.Processing.Contracts;
using Brateria.Enterprise.Scripting.Objects;
using Brateria.Enterprise.Structures.DbContexts;
using Serilog;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Reflection;
using System.IO;
using System.Timers;
using ClaimTypesGeneral = Brateria.Enterprise.Common.ClaimTypesGeneral;

namespace Brateria.Enterprise.Portal.Data;

public abstract class BaseBatchViewModel : IBatchViewModel, IDisposable
{
	#region Fields
	/// <summary>
	/// Zero means no process id has been assigned, and in that case the ProcessId getter falls back
	/// to the current document's OrgProcessId.
	/// </summary>
	private int _processId;
	/// <summary>
	/// Divisor for DocumentsPagerCount and SelectedPageIndex, so it must stay above zero or both
	/// throw DivideByZeroException.
	/// </summary>
	public int DocumentsPerPage { get; set; } = 15;

	/// <summary>
	/// Its token is passed to every JS download call, and Dispose releases it.
	/// </summary>
	protected internal CancellationTokenSource Cts = new();

	protected internal IDbContextFactory<SqlDbContext> SqlDbContextFactory { get; set; }
	
	protected internal ScriptEventHelperBase ScriptEventHelper { get; set; }

	protected IServiceScopeFactory ScopeFactory;

	private bool _isShowAdminButtons;

	private bool _isEnableHighContrast;

	private bool _isAutoLoadNextBatch;

	internal bool IsDocumentsMenuExpanded { get; set; } = true;

	/// <summary>
	/// Created lazily by the Documents getter and set back to null by DisposeDocuments, so the next
	/// access starts a new empty collection.
	/// </summary>
	private ObservableCollection<TreeDocumentViewModel> _documents;

	/// <summary>
	/// One-based page number (page 1 covers documents 0 to DocumentsPerPage - 1), while zero is the
	/// state before any page is selected.
	/// </summary>
	private int _documentsPagerIndex = 0;

	/// <summary>
	/// Recomputed on each read by scanning every document.
	/// </summary>
	public bool HasBulkSelection => Documents.Any(p => p.IsSelectedForBulkOperation);

	private string _documentSearchText = "";
	/// <summary>
	/// Replaced only as a whole through DocumentSearchTags, whose setter compares references.
	/// </summary>
	private List<string> _documentSearchTags = new List<string>();

	protected Dictionary<string, string> TempFilesList = new Dictionary<string, string>();
	#endregion

	/// <summary>
	/// Releases only the cancellation source. Overrides in derived classes should call this so the
	/// token source is disposed.
	/// </summary>
	public virtual void Dispose()
    {
        Cts?.Dispose();
        GC.SuppressFinalize(this);
    }

	public LookupDialogOrigins LookupDialogOrigin { get; set; }

	internal string CurrentExternalObjectPath { get; set; }

	#region Actions

	internal Action NavigateToBatchCollection { get; set; }

	internal Action NavigateToDossierManager { get; set; }

	internal Action<string, string, string[]> SendMessageAction { get; set; }

	internal Action<string, string, string[]> SendErrorAction { get; set; }

	#endregion

	protected internal ClaimsGroup ClaimsGroup { get; protected set; }
	protected internal abstract bool HasGeneralClaim(ClaimTypesGeneral claim);


	/// <summary>
	/// Falls back to "Unknown" when no claims are loaded or the display name is null.
	/// </summary>
	protected internal string ActiveUserName => ClaimsGroup?.UserDisplayName ?? "Unknown";
		
	protected List<FilterCondition> NextBatchFilter { get; set; }

    /// <summary>
    /// Points all three working folders at the directory of the main object, then keeps each
    /// medium's export file name but moves it under that folder. Example: main path
    /// "C:\w\s1\main.obj" and export "D:\old\abc" give folders "C:\w\s1" and export "C:\w\s1\abc".
    /// </summary>
    protected void UpdateObjectPaths(BaseDocumentProcess docProcess, string mainObjectPath)
    {
        docProcess.ZoneSelectionWorkingFolder = Path.GetDirectoryName(mainObjectPath);
        docProcess.ValidationWorkingFolder = Path.GetDirectoryName(mainObjectPath);
        docProcess.DocumentReviewWorkingFolder = Path.GetDirectoryName(mainObjectPath);

        // Union covers included and excluded documents at every level, and a document that appears
        // in both lists is visited once.
        foreach (var medium in docProcess.AllDocumentsAllLevels.Union(docProcess.AllDocumentsAllLevelsExcluded).SelectMany(p => p.Media))
        {
            if (medium.OcrResultsExportFile != null)
            {
                medium.OcrResultsExportFile = Path.Combine(docProcess.ZoneSelectionWorkingFolder, Path.GetFileName(medium.OcrResultsExportFile));
            }
        }
    }

    /// <summary>
    /// Stores both the entity and its id, and does nothing if either argument is null.
    /// </summary>
    protected void BindDocProcessToProcess(BaseDocumentProcess docProcess, Process process)
    {
        if (docProcess == null || process == null) return;

        docProcess.ProcessIdTemp = process.Id;
        docProcess.EntityProcess = process;
    }

    /// <summary>
    /// Drops the entity reference but keeps the numeric id, so the process is still identified
    /// without the tracked entity.
    /// </summary>
    protected void SetDetachedDocProcessId(BaseDocumentProcess docProcess, int processId)
    {
        if (docProcess == null) return;

        docProcess.EntityProcess = null;
        docProcess.ProcessIdTemp = processId;
    }

	protected string LastProcessNote { get; set; }

	/// <summary>
	/// Dossier-origin batches show the external id padded to five digits, e.g. "7" and name "Tax"
	/// give "#00007 - Tax", and int.Parse throws for a non-numeric id. Otherwise a tag description
	/// is cleaned and capped, e.g. id 42 with a 40-character description gives "42 - " plus its
	/// first 35 characters and "...". With no description only the id is shown, and with no process
	/// the header is empty.
	/// </summary>
	public virtual string BatchHeader
	{
		get
		{
			if (DocProcess != null)
			{
				if(IsOriginDossierManager)
				{
					return $"#{int.Parse(DocProcess.ProcessIdExternal):D5} - {DocProcess.ProcessNameExternal ?? ""}";
				}

                if (DocProcess.ProcessTagDescription != null)
                {
					// Splitting on the invalid file-name characters and joining the pieces removes
					// those characters from the text.
					string tempDesc = string.Concat(DocProcess.ProcessTagDescription.Split(Path.GetInvalidFileNameChars()));
					if (tempDesc.Length > 35)
                    {
                        return $"{DocProcess.ProcessId}" + " - " + tempDesc.Substring(0, 35) + "...";
                    }
                    return $"{DocProcess.ProcessId}" + " - " + tempDesc;
                }

                return $"{DocProcess.ProcessId}";
			}
			return "";
		}
	}

    public bool IsShowAdminButtons
	{
		get => _isShowAdminButtons;
		// The assigned value is ignored: each set flips the flag for a global admin and forces it
		// to false for anyone else.
		set
		{
			_isShowAdminButtons = ClaimsGroup.HasGlobalAdmin() && !_isShowAdminButtons;
			StateHasChanged?.Invoke(ViewRegions.All);
		}
	}

	public bool IsEnableHighContrast
	{
		get => _isEnableHighContrast;
		// StateHasChanged is invoked without a null check here, so the page must assign it before
		// this setter runs. Both the whole view and the zones region are redrawn.
		set
		{
			_isEnableHighContrast = value;
			StateHasChanged(ViewRegions.All);
			StateHasChanged(ViewRegions.Zones);
		}
	}

	public bool IsAutoLoadNextBatch
	{
		get => _isAutoLoadNextBatch;
		set
		{
			_isAutoLoadNextBatch = value;
		}
	}

	public bool AllowBulkSelection { get; set; }

	/// <summary>
	/// The translated text is used as a format string whose {0} receives the number of documents
	/// selected for bulk operations.
	/// </summary>
	public string BulkSelectedCount =>
		string.Format(GetTranslation("Bulk_OperationCount"), Documents.Count(d => d.IsSelectedForBulkOperation));

	public bool IsLookupVisible { get; set; }

	public object Lock { get; set; } = new object();

	public SCLookupDialog LookupDialog { get; set; }

    /// <summary>
    /// Version of the assembly that contains this class.
    /// </summary>
    public string Version => Assembly.GetExecutingAssembly().GetName().Version.ToString();

	/// <summary>
	/// This should be a DateTime of last activity of the session
	/// </summary>
	public DateTime ActiveSessionTimestamp { get; set; }

	protected internal List<int> ProcessedIds { get; set; }

	internal List<Guid> DocumentLoadedProcessedIds { get; } = new List<Guid>();

	/// <summary>
	/// An id set through the setter wins, and zero makes the getter return the current document's
	/// original process id, or 0 when there is no current document.
	/// </summary>
	protected internal int ProcessId
	{
		get
		{
			if (_processId== 0)
            {
				return CurrentDocument?.OrgProcessId ?? 0;
            }

			return _processId;
		}
		protected set => _processId = value;
	}

	protected int WorkflowId { get; set; }

	public string ProjectBasePath { get; set; }

	public bool IsOperationRunning { get; set; }

    public bool IsBatchAutoSaved { get; set; }

    public System.Timers.Timer AutoSaveTimer { get; set; }

    public bool IsOriginDossierManager { get; protected set; }

    protected string DossierManagerApiUrl { get; set; }

    protected string DossierManagerApiKey { get; set; }

    protected bool PreventAllValidPopup { get; set; }

    public bool IsShowBatchFieldsCollectionDialog { get; set; }

    public bool IsShowDocumentFieldsCollectionDialog { get; set; }

    public bool IsShowPageTextDialog { get; set; }

    public bool IsShowBatchErrorDialog { get; set; }

    public string BatchErrorMessage { get; set; }

    /// <summary>
    /// Never returns null, because the collection is created on first access.
    /// </summary>
    public ObservableCollection<TreeDocumentViewModel> Documents
	{
		get {
			if (_documents == null)
			{
				_documents = new ObservableCollection<TreeDocumentViewModel>();
			}
			return _documents;
		}
    }

	/// <summary>
	/// Mirrors single-item Add and Remove changes into DocProcess.Attachments, reading only the
	/// first entry of NewItems or OldItems. Move is skipped because the methods that move rows fix
	/// Attachments themselves. Reset, raised by Clear, leaves Attachments untouched.
	/// </summary>
	protected void Documents_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
		switch(e.Action)
        {
			case NotifyCollectionChangedAction.Add:

				var newDoc = ((TreeDocumentViewModel)e.NewItems[0]).Document;
				// Inserting at the same index only keeps the lists aligned if Attachments already
				// matched Documents position for position.
				DocProcess.Attachments.Insert(e.NewStartingIndex, newDoc);

				break;
			case NotifyCollectionChangedAction.Remove:

				var doc = e.OldItems[0] as TreeDocumentViewModel;
				DocProcess.Attachments.Remove(doc.Document);

				break;
			case NotifyCollectionChangedAction.Move:
				//No action neccessary.The way we sync sequence is to make sure the items are synced between Documents and Attachments collection
				break;
			case NotifyCollectionChangedAction.Reset:
				break;
			// Replace, raised by assigning Documents[i], falls through to here and throws.
			default:
				throw new Exception("Unhandled documents observablecollection action: " + e.Action.ToString());
		}
	}

    public int DocumentCount => Documents.Count;

    public int DocumentInvalidCount => Documents.Count(p => !p.Document.IsExternalProcessValid);

    /// <summary>
    /// The argument is a one-based position, so "3" shows Documents[2]. Values that don't parse or
    /// fall outside 1 to DocumentCount leave the viewer unchanged, and parse errors are swallowed.
    /// </summary>
    public void SetDocumentIndexViewer(object sIndex)
    {
        try
		{
            var newIndex = int.Parse(sIndex.ToString());
            if (newIndex > 0 && newIndex <= DocumentCount)
            {
                DocumentIndexViewer = newIndex;
                CurrentDocumentViewer = Documents[newIndex - 1];
            }
        }
		catch (Exception)
		{
		}
	}

	public int DocumentIndexViewer { get; set; } = 0;

	/// <summary>
	/// Assigning the current value does nothing. Any other value is logged and redraws the
	/// documents region.
	/// </summary>
	public int DocumentsPagerIndex
	{
		get => _documentsPagerIndex;
		set
		{
            if (_documentsPagerIndex == value)
                return;
            _documentsPagerIndex = value;
			this.LogDebug("Set documentsPagerIndex {@documentspagerindex}", new { DocumentsPagerIndex = value });

			StateHasChanged(ViewRegions.Documents);
		}
	}

    /// <summary>
    /// Rounds up: 30 documents at 15 per page give 2 pages, 31 give 3, and an empty list gives 0.
    /// </summary>
    public int DocumentsPagerCount
    {
        get
		{
            if (DocumentCount % DocumentsPerPage == 0)
			{
                return (DocumentCount / DocumentsPerPage);
            }
            return (DocumentCount / DocumentsPerPage) + 1;
        }
    }

    /// <summary>
    /// Takes a zero-based document index, and -1 means no selection. The matching page is written
    /// to the field directly, so this path neither logs the page change nor redraws. Example: index
    /// 16 at 15 per page selects Documents[16] and page 16 / 15 + 1 = 2.
    /// </summary>
    public int SelectedPageIndex
	{
		set
		{
            if (value != -1)
            {
                if (value != Documents.IndexOf(CurrentDocument))
                {
                    CurrentDocument = Documents[value];
                    this.LogDebug("Set selectedPageIndex {@documentspagerindex}", new { DocumentsPagerIndex = value });
                }
                _documentsPagerIndex = (value / DocumentsPerPage) + 1;
            }
		}
	}
	
	/// <summary>
	/// Supplied by the derived page model. Documents_CollectionChanged, the move methods and
	/// SynchAttachmentsCollection all read its Attachments list.
	/// </summary>
	public abstract BaseDocumentProcess DocProcess { get; set; }

	public abstract TreeDocumentViewModel CurrentDocument { get; set; }
	public abstract TreeDocumentViewModel CurrentDocumentViewer { get; set; }

	protected internal abstract void SetCurrentPageIndex(int index);

	protected internal abstract void SearchDocument();

	protected internal abstract void InsertSplitDocument(WorkflowDocument document, WorkflowDocument splitDoc);


	/// <summary>
	/// Page callback that redraws a view region. Several members call it without checking for null.
	/// </summary>
	internal Action<ViewRegions> StateHasChanged { get; set; }

	internal Action<FieldBaseViewModel> MoveToField { get; set; }

	#region Injections

	internal ModalService ModalService { get; set; }

    internal ZipHandlingService ZipHandlingService { get; set; }

    internal IStringLocalizer<Pages.ZoneSelectionBatch> Localize { get; set; }

    /// <summary>
    /// The base returns false, meaning no dialog was shown and the callback was not invoked.
    /// </summary>
    internal virtual bool TryShowDocumentRemovalDialog(string title, string message, bool showDetachChildren, Action<string, string, bool> action) => false;

    internal ProjectManager ProjectManager { get; set; }

    internal SpinnerService SpinnerService { get; set; }

    #endregion

    #region Language support

    /// <summary>
    /// Resolves a resource key through the page's localizer. Virtual, so derived pages can use
    /// another lookup.
    /// </summary>
    public virtual string GetTranslation(string text)
    {
        return Localize[text];
    }

	#endregion Language support

	/// <summary>
	/// Forwards to the page callback with the title first, and does nothing if no callback is set.
	/// Callers pass resource keys as the message.
	/// </summary>
	internal void SendMessage(string message, string[] parameters = null, string title = "")
    {
        SendMessageAction?.Invoke(title, message, parameters);
    }

    internal void SendError(string message, string[] parameters = null, string title = "")
    {
        SendErrorAction?.Invoke(title, message, parameters);
    }

	#region Document Navigation Properties

	/// <summary>
	/// Action the page runs after its next render, such as resizing the canvas.
	/// </summary>
	internal AfterRenderActions AfterRenderAction { get; set; }

    /// <summary>
    /// Collapsing or expanding the menu changes the space left for the viewer, so a canvas resize
    /// is queued for after the render.
    /// </summary>
    internal void ToggleDocumentsMenuCollapse()
    {
        IsDocumentsMenuExpanded = !IsDocumentsMenuExpanded;
        AfterRenderAction = AfterRenderActions.ResizeCanvas;
    }

	/// <summary>
	/// Built anew on each read: batch-level fields come first when that dialog is open, then the
	/// current document's fields, each group sorted by field name. A value such as "A|B" shows as
	/// two lines, and each alternative's display value gets its own line. On an exception the error
	/// is logged and the rows gathered so far are returned.
	/// </summary>
	public List<FieldCollInfo> FieldInfoCollection
	{
		get
		{
			this.LogDebug("Get FieldInfoCollection");

			List<FieldCollInfo> docFieldsList = new List<FieldCollInfo>();

			try
			{
                if (IsShowBatchFieldsCollectionDialog)
                {
                    foreach (var tempField in DocProcess.ExtractionResults.Results.OrderBy(p => p.ExtractionField.Name))
                    {
                        docFieldsList.Add( new FieldCollInfo
                        {
                            Key = tempField.ExtractionField.Name,
                            Value = tempField.Value.Replace("|", Environment.NewLine),
                            DisplayValue = string.Join(Environment.NewLine, tempField.Alternatives.Select(p => p.DisplayValue))
                        });
                    }
                }

				if (IsShowDocumentFieldsCollectionDialog && CurrentDocument != null)
				{
					var doc = CurrentDocument.Document;
                    foreach (var tempField in doc.ExtractionResults.Results.OrderBy(p => p.ExtractionField.Name))
                    {
                        docFieldsList.Add(new FieldCollInfo
                        {
                            Key = tempField.ExtractionField.Name,
                            Value = tempField.Value.Replace("|", Environment.NewLine),
                            DisplayValue = string.Join(Environment.NewLine, tempField.Alternatives.Select(p => p.DisplayValue))
                        });
                    }
                }

				this.LogDebug("End FieldInfoCollection");
			}
			catch (Exception ex)
			{
				LogError(ex, "Error loading FieldInfoCollection");
			}

            return docFieldsList;
		}
	}

	internal abstract Task<bool> MoveToNextDocument();

	/// <summary>
	/// Position comes from CurrentDocument, but the result goes to CurrentDocumentViewer. At index
	/// 0, with no current document or when it is not in the list, nothing moves, yet the active row
	/// is still scrolled into view.
	/// </summary>
	internal void SelectPrevDocument()
    {
        LogDebug("Start SelectPrevDocument");

        try
        {
            var index = 0;
            if (CurrentDocument != null) index = Documents.IndexOf(CurrentDocument);
            if (index > 0)
                CurrentDocumentViewer = Documents[index - 1];
            if (StateHasChanged != null) StateHasChanged.Invoke(ViewRegions.ActiveDocIntoView);
            LogDebug("End SelectPrevDocument");
        }
        catch (Exception ex)
        {
            LogError(ex, "Error moving to previous document");
            SendError("Message_Error_MoveToDocument", new[] { "Move_Previous" });
        }
    }


    /// <summary>
    /// Position comes from CurrentDocument. With no current document the index stays 0, so the
    /// second row is shown. A current document missing from the list gives IndexOf -1, so the first
    /// row is shown. At the last row nothing moves.
    /// </summary>
    internal void SelectNextDocument()
    {
        LogDebug("Start SelectNextDocument");

        try
        {
            int index = 0;
            if (CurrentDocument != null) index = Documents.IndexOf(CurrentDocument);

            if (index < Documents.Count - 1)
                CurrentDocumentViewer = Documents[index + 1];
            if (StateHasChanged != null) StateHasChanged.Invoke(ViewRegions.ActiveDocIntoView);
            LogDebug("End SelectNextDocument");
        }
        catch (Exception ex)
        {
            LogError(ex, "Error moving to next document");
            SendError("Message_Error_MoveToDocument", new[] { "Move_Next" });
        }
    }

    /// <summary>
    /// Scans backward from the row before CurrentDocument and shows the nearest search match. When
    /// there is none, or there are no matches at all, nothing changes and nothing is redrawn.
    /// </summary>
    internal void SelectPrevDocumentSearch()
    {
        LogDebug("Start SelectPrevDocumentSearch");

        try
        {
            int index = 0;
            if (CurrentDocument != null) index = Documents.IndexOf(CurrentDocument);

            if (Documents.Any(p=>p.IsSearchMatchVisibility))
            {
                for (var i = index - 1; i >= 0; i--)
                {
                    if (Documents[i].IsSearchMatchVisibility)
                    {
                        CurrentDocumentViewer = Documents[i];
                        if (StateHasChanged != null)
                            StateHasChanged.Invoke(ViewRegions.ActiveDocIntoView);
                        LogDebug("End SelectPrevDocumentSearch");
                        return;
                    }
                }
            }
            LogDebug("No SelectPrevDocumentSearch");
        }
        catch (Exception ex)
        {
            LogError(ex, "Error moving to previous search document");
            SendError("Message_Error_MoveToDocument", new[] { "Move_Previous_Search" });
        }
    }


    /// <summary>
    /// Forward counterpart: scans from the row after CurrentDocument to the end. With no current
    /// document the scan starts at index 1.
    /// </summary>
    internal void SelectNextDocumentSearch()
    {
        LogDebug("Start SelectNextDocumentSearch");

        try
        {
            int index = 0;
            if (CurrentDocument != null) index = Documents.IndexOf(CurrentDocument);

            if (Documents.Any(p => p.IsSearchMatchVisibility))
            {
                for (var i = index + 1; i < Documents.Count; i++)
                {
                    // Reads the backing field, which the Documents access above has already
                    // created.
                    if (_documents[i].IsSearchMatchVisibility)
                    {
                        CurrentDocumentViewer = Documents[i];
                        if (StateHasChanged != null)
                            StateHasChanged.Invoke(ViewRegions.ActiveDocIntoView);
                        LogDebug("End SelectNextDocumentSearch");
                        return;
                    }
                }
            }
            LogDebug("No SelectNextDocumentSearch");
        }
        catch (Exception ex)
        {
            LogError(ex, "Error moving to next search document");
            SendError("Message_Error_MoveToDocument", new[] { "Move_Next_Search" });
        }
    }

    /// <summary>
    /// Stops at page 1. The property setter then logs and redraws the documents region.
    /// </summary>
    internal void SelectPrevDocumentsPage()
	{
        if (_documentsPagerIndex <= 1) return;

        DocumentsPagerIndex--;
	}
	
    /// <summary>
    /// Stops at the last page, so an empty list, with a page count of 0, never advances.
    /// </summary>
    internal void SelectNextDocumentsPage()
    {
        var pageCount = DocumentsPagerCount;
        if (DocumentsPagerIndex >= pageCount) return;

        DocumentsPagerIndex++;
    }
    #endregion

    #region OCR results
    /// <summary>
    /// Runs only when the first medium of the document has no OCR results in memory. It first drops
    /// the in-memory results of every medium with an export file across the whole process, so only
    /// this document's results stay loaded, then reads each of its media from disk. An exception is
    /// logged and can leave the later media unloaded.
    /// </summary>
    protected internal void LoadOcrResults(WorkflowDocument doc)
	{
		if (doc == null) return;
		if (doc.Media.Any())
		{
			// Only the first medium decides whether a reload is needed.
			if (doc.Media[0].OcrResults == null || !doc.Media[0].OcrResults.Any())
			{
				this.LogDebug("Start LoadOcrResults {@documentid}", new { doc.DocumentId });

				try
				{
					foreach (var tempDoc in DocProcess.AllDocumentsAllLevels.Union(DocProcess.AllDocumentsAllLevelsExcluded))
					{
						foreach (var media in tempDoc.Media.Where(p => !string.IsNullOrWhiteSpace(p.OcrResultsExportFile)))
						{
							media.OcrResults?.Clear();
							media.OcrResults = null;
						}
					}

					foreach (var media in doc.Media.Where(p => !string.IsNullOrWhiteSpace(p.OcrResultsExportFile)) )
					{
						var ocrProxyFile = media.OcrResultsExportFile;
						string NetworkOcrExportFile;
						// For dossier-origin batches the stored export path is read as it is.
						if (IsOriginDossierManager)
						{
							NetworkOcrExportFile = ocrProxyFile;
						}
						else
						{
							// Rebases the export path from the session working folder onto the
							// directory three levels above CurrentExternalObjectPath. For example,
							// "D:\a\b\c\obj.x" gives "D:\a". The prefix match ignores case, and the
							// rest of the path keeps its case (file names are case sensitive on Linux).
							var netPath = Directory.GetParent(CurrentExternalObjectPath).Parent.Parent.FullName;
							NetworkOcrExportFile = ocrProxyFile.Replace(DocProcess.SessionWorkingFolder, netPath, StringComparison.OrdinalIgnoreCase);
						}

						media.OcrResults = Crypto.DeserializeOcrResults(NetworkOcrExportFile);
					}
				}
				catch (Exception ex)
				{
					LogError(ex, "Error loading OCR results");
				}

				this.LogDebug("End LoadOcrResults");
			}
		}
	}

	/// <summary>
	/// Called when the view leaves oldDocVm. If the document really changed, including a move to no
	/// document, each medium with edited zones is written to a new file named by a GUID in the same
	/// folder. Its export path is then repointed and its edited flag cleared. With clearResults
	/// set, the old document's in-memory results are then dropped even when old and new are the
	/// same.
	/// </summary>
	protected void CheckSaveOcrResults(TreeDocumentViewModel oldDocVm, TreeDocumentViewModel newDocVm, bool clearResults = true)
	{
		if (oldDocVm != null)
		{
			try
			{
				var oldDoc = oldDocVm.Document;
				var newDoc = newDocVm?.Document;

				if (oldDoc != newDoc)
				{
					if (oldDoc.Media.Any(p => p.IsZonesUpdated))
					{
						foreach (var media in oldDoc.Media.Where(p => p.IsZonesUpdated && !string.IsNullOrWhiteSpace(p.OcrResultsExportFile)))
						{
							// new file to avoid file system corruption if the file was not saved in fact after the first time
							var newExportFile = Path.Combine(Path.GetDirectoryName(media.OcrResultsExportFile), Guid.NewGuid().ToString());
							// Runs before the path is repointed: if all retries fail, the
							// IOException reaches the catch below, so this medium keeps its old
							// path and flag. Later media are not saved and results are not
							// cleared.
							SerializeOcrResultsWithRetry(newExportFile, media.OcrResults, DocProcess.ProcessId);
							media.OcrResultsExportFile = newExportFile;
							media.IsZonesUpdated = false;
						}
					}
				}
				if (clearResults)
				{
					foreach (var media in oldDoc.Media.Where(p => !string.IsNullOrWhiteSpace(p.OcrResultsExportFile)))
					{
						media.OcrResults?.Clear();
						media.OcrResults = null;
					}
				}

				this.LogDebug("End checkSaveOcrResults");
			}
			catch (Exception ex)
			{
				LogError(ex, "Error CheckSaveOcrResults");
			}
		}
	}

	#endregion

	#region Document MGMT

	/// <summary>
	/// Documents.Move raises a Move event that the change handler skips, so Attachments is
	/// reordered here at the same indices. This relies on both lists being aligned. The documents
	/// region is redrawn even when the row is already first.
	/// </summary>
	internal void MoveupDoc()
	{
		var tempDocVm = CurrentDocument;
		if (tempDocVm != null)
		{
			var index = Documents.IndexOf(tempDocVm);
			if (index > 0)
			{
				Documents.Move(index, index - 1);

				DocProcess.Attachments.RemoveAt(index);
				DocProcess.Attachments.Insert(index - 1, tempDocVm.Document);
			}
			StateHasChanged(ViewRegions.Documents);
		}
	}

	/// <summary>
	/// Mirror of MoveupDoc: the row moves one place down unless it is already last, and Attachments
	/// is updated by hand at the same indices.
	/// </summary>
	internal void MoveDownDoc()
	{
		var tempDocVm = CurrentDocument;
		if (tempDocVm != null)
		{
			int index = Documents.IndexOf(tempDocVm);
			if (index < DocumentCount - 1)
			{
				Documents.Move(index, index + 1);

				DocProcess.Attachments.RemoveAt(index);
				DocProcess.Attachments.Insert(index + 1, tempDocVm.Document);
			}
			StateHasChanged(ViewRegions.Documents);
		}
	}
	#endregion

	#region Document grid bulk 

    public bool IsDocumentSearchActive { get; set; } = false;
    /// <summary>
    /// Set on every change of search text or tags, and never reset in this class.
    /// </summary>
    protected bool CanDocSearch { get; set; } = false;

    public string DocumentSearchText
    {
        get => _documentSearchText;
        // A non-blank value only stores the text and sets CanDocSearch. A blank value calls
        // ClearSearchDocument, which assigns "" back through this setter. That nested call stops
        // once the field already holds "". The search flags are then reset on every document.
        set
        {
            if (_documentSearchText != value)
			{
                CanDocSearch = true;
                this.LogDebug("Set documentSearchText {@searchtext}", new { searchText = value });
                _documentSearchText = value;
                if (string.IsNullOrWhiteSpace(_documentSearchText))
                {
                    ClearSearchDocument();
                    foreach (var doc in Documents)
                    {
                        doc.IsSearchMatchVisibility = false;
                    }
                    DocumentSearchVisibility = false;
                    IsDocumentSearchActive = false;
                }
            }
        }
    }

    public bool DocumentSearchVisibility { get; set; }
    /// <summary>
    /// Counts the rows currently marked as search matches.
    /// </summary>
    public int DocumentSearchCount => Documents.Where(p => p.IsSearchMatchVisibility).Count();
    public int DocumentSearchIndexViewer { get; set; } = 0;

    /// <summary>
    /// Goes through the DocumentSearchText setter, so the match flags and search state are reset
    /// too.
    /// </summary>
    protected internal void ClearSearchDocument()
    {
        DocumentSearchText = "";
        StateHasChanged(ViewRegions.Documents);
    }

    /// <summary>
    /// Switches between text and tag search without clearing either search value.
    /// </summary>
    protected internal void SwitchSearchDocument()
    {
        IsTagSearch = !IsTagSearch;
        StateHasChanged(ViewRegions.Documents);
    }

    /// <summary>
    /// Ignored in cut mode, because the bulk-selection flags mark the rows PasteOverviewCutRows
    /// will move.
    /// </summary>
    internal void ClearBulk()
	{
		if (IsOverviewCutMode)
			return;

		foreach (var docVm in Documents)
		{
			docVm.IsSelectedForBulkOperation = false;
		}
		StateHasChanged(ViewRegions.Documents);
	}
	
	/// <summary>
	/// When selecting while search results are shown, only matching rows are selected. Deselecting
	/// always clears every row. Ignored in cut mode for the same reason as ClearBulk.
	/// </summary>
	internal void ToggleAllDocumentsForBulk(bool setSelected)
	{
        if (IsOverviewCutMode)
            return;

        foreach (var docVm in Documents)
		{
            if(setSelected && DocumentSearchVisibility)
            {
                if (docVm.IsSearchMatchVisibility)
                    docVm.IsSelectedForBulkOperation = setSelected;
            }
            else
            {
                docVm.IsSelectedForBulkOperation = setSelected;
            }
		}
		StateHasChanged(ViewRegions.Documents);
	}
	
	/// <summary>
	/// IsOperationRunning makes a second download request return at once until the first finishes.
	/// The file is opened read-only with read-write sharing and streamed through the JS function,
	/// and the streams are disposed only after the awaited call returns. A missing file is logged
	/// and reported, and no process means nothing happens.
	/// </summary>
	internal async Task DownloadOriginalObject(IJSRuntime js)
    {

        if (IsOperationRunning) return;

        IsOperationRunning = true;

        try
        {
            if (DocProcess != null)
            {
                var objectPath = DocProcess.CurrentMainObjectPath;

                this.LogDebug("Start DownloadOriginalObject {@objectpath}", new { objectPath });

                if (File.Exists(objectPath))
                {
                    using var fileStream = new FileStream(objectPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    using var streamRef = new DotNetStreamReference(fileStream);

                    await js.InvokeVoidAsync("downloadFileFromStream", Cts.Token, Path.GetFileName(objectPath), streamRef);

                    LogDebug("End DownloadOriginalObject");
                }
                else
                {
                    // A null exception makes LogError take its branch that logs no exception.
                    LogError(null, "Original object not found");

                    SendError("Message_Error_MissingOriginalImportedObject");
                }
            }
        }
        catch (Exception ex)
        {
            LogError(ex, "Error downloading OriginalObject");

            SendError("Message_Error_DownloadOriginalMail");
        }
        finally
        {
            IsOperationRunning = false;
        }
    }

    /// <summary>
    /// Streams the first medium's file and always names the download UserFileName plus ".pdf". This
    /// constructor uses the default read-write access with read sharing, unlike the other
    /// downloads. A missing file is only logged, and the user gets no message.
    /// </summary>
    internal async Task DownloadActiveDoc(IJSRuntime js)
    {
        if (IsOperationRunning) return;

        IsOperationRunning = true;

        try
        {
            if (CurrentDocument != null)
            {
                var objectPath = CurrentDocument.Document.Media[0].FileName;

                this.LogInformation("Start DownloadActiveDoc {@objectpath}", new { objectPath });

                if (File.Exists(objectPath))
                {
                    var fileInfo = new FileInfo(objectPath);
                    var size = fileInfo.Length;

	                using var fileStream = new FileStream(objectPath, FileMode.Open);
                    using var streamRef = new DotNetStreamReference(fileStream);
                    
                    await js.InvokeVoidAsync("downloadFileFromStream", Cts.Token, CurrentDocument.Document.UserFileName + ".pdf", streamRef);
                }
                else
                {
                    LogError(null, "Active document not found");
                }
            }
        }
        catch (Exception ex)
        {
            LogError(ex, "Error downloading PDFDocument");
            SendError("Message_Error_DownloadPDFDocument");
        }
        finally
        {
            IsOperationRunning = false;
        }
    }

    /// <summary>
    /// The stored file is preferred over the original object file, except for Msg-origin documents
    /// that have an object file. The download keeps the chosen file's extension: for a Msg document
    /// with "y\mail.msg" it is named UserFileName plus ".msg".
    /// </summary>
    internal async Task DownloadOriginalDoc(IJSRuntime js)
    {
        if (IsOperationRunning) return;

        IsOperationRunning = true;

        try
        {
            if (CurrentDocument != null)
            {
                var doc = CurrentDocument.Document;
                var objectPath = doc.OriginalStoredFileName ?? doc.OriginalObjectFileName;
                if (doc.OriginType == OriginTypes.Msg && !string.IsNullOrWhiteSpace(doc.OriginalObjectFileName))
                {
                    objectPath = doc.OriginalObjectFileName;
                }

                this.LogInformation("Start DownloadOriginalDoc {@objectpath}", new { objectPath });

                if (!string.IsNullOrWhiteSpace(objectPath) && File.Exists(objectPath)) 
                {
                    using var fileStream = new FileStream(objectPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    using var streamRef = new DotNetStreamReference(fileStream);

                    await js.InvokeVoidAsync("downloadFileFromStream", Cts.Token, doc.UserFileName + Path.GetExtension(objectPath), streamRef);
                }
                else
                {
                    SendError("Message_Error_NoOriginalDocumentFile");
                }
            }
        }
        catch (Exception ex)
        {
            LogError(ex, "Error downloading OriginalDocument");

            SendError("Message_Error_DownloadOriginalDocument");
        }
        finally
        {
            IsOperationRunning = false;
        }
    }

    #endregion
    #region Overview cut mode

    public bool IsOverviewCutMode { get; set; }

    /// <summary>
    /// Moves each bulk-selected row, in list order, to just after the target, and indexOffset keeps
    /// later rows behind earlier ones. Example: [A,B,C,D,E] with A and B selected and target D: A
    /// goes 0 to 3, giving [B,C,D,A,E], then B goes 0 to 2+1=3, giving [C,D,A,B,E]. Selection flags
    /// stay set. Attachments is rebuilt afterwards even when cut mode was off.
    /// </summary>
    public void PasteOverviewCutRows(TreeDocumentViewModelZ docTarget)
    {
        if (IsOverviewCutMode)
        {
            var docs = Documents.Where(p => p.IsSelectedForBulkOperation).ToList();

            int indexOffset = 0;
            
            foreach (var doc in docs)
            {
                UpdateParentDocIds(doc);
                int indexTarget = Documents.IndexOf(docTarget);

            	LogInformation($"Moving document '{doc.Document.Media[0].FileName}' to index {indexTarget}");

                var sourceIndex = Documents.IndexOf(doc);

                // Removing a row from above the target shifts the target up by one, so moving to
                // the target's index already lands after it. A row from below needs the extra 1.
                if (sourceIndex > indexTarget)
                    // moving the doc below the target by default. "+ 1" to drop right after the target column(page)
                    indexTarget = indexTarget + 1;

                indexTarget = indexTarget + indexOffset;

                Documents.Move(sourceIndex, indexTarget);

                indexOffset++;
                // The moved row is first unparented, then parent links are recomputed for its new
                // neighbours.
                doc.Document.ParentDocumentId = null;
                UpdateParentDocIds(doc);
            }

            IsOverviewCutMode = false;
        }

        SynchAttachmentsCollection();
    }

    /// <summary>
    /// When a Msg-origin row moves, the non-Msg rows after it up to the next Msg row lose their
    /// parent. Then a row directly after a parentless non-Msg row loses its parent too. The result
    /// is that every row after the first orphaned non-Msg row, up to and including the next Msg
    /// row, is unparented.
    /// </summary>
    protected internal void UpdateParentDocIds(TreeDocumentViewModel movedParent)
	{
        // Update the parent of the moved document's children
        if (movedParent.Document.OriginType == OriginTypes.Msg)
        {
            bool isChild = false;
            foreach (var doc in Documents)
            {
                // Checked before matching the moved row, so the moved Msg row itself does not end
                // the scan.
                if (isChild && doc.Document.OriginType == OriginTypes.Msg)
                    break;
                if (doc == movedParent)
                    isChild = true;
                if (isChild && doc.Document.OriginType != OriginTypes.Msg)
                    doc.Document.ParentDocumentId = null;
            }
        }

        // Update the parents of the following documents after the move
        TreeDocumentViewModel prevDoc = null;
        foreach (var doc in Documents)
        {
            if (prevDoc != null && prevDoc.Document.OriginType != OriginTypes.Msg)
            {
                if (prevDoc.Document.ParentDocumentId == null)
                {
                    doc.Document.ParentDocumentId = null;
                }
            }

            prevDoc = doc;
        }
	}

    /// <summary>
    /// Rebuilds Attachments in Documents order and appends, in their old relative order, any
    /// attachments that have no row in Documents, so nothing is lost. This is the only realignment
    /// after moves made by PasteOverviewCutRows.
    /// </summary>
    protected internal void SynchAttachmentsCollection()
	{
        // Update the DocProcess.Attachments COLLECTION to be consistent with the Documents collection
        var tempAtt = new List<WorkflowDocument>();
        foreach (TreeDocumentViewModel p in Documents)
        {
            tempAtt.Add(p.Document);
        }
        tempAtt.AddRange(DocProcess.Attachments.Where(p => !tempAtt.Contains(p)));
        DocProcess.Attachments.Clear();
        DocProcess.Attachments.AddRange(tempAtt);
	}


	#endregion

	#region File operation retry 

    /// <summary>
    /// Tries up to 4 times and retries every exception type, not only I/O errors. Each failure
    /// before the last is logged and followed by a blocking 1-second sleep, so a full failure takes
    /// about 3 seconds. The last failure is rethrown as an IOException that wraps the original.
    /// </summary>
    protected internal void ExecuteFileOperationWithRetry(Action operation, string operationName, string path)
    {
        const int maxRetries = 4;
        const int delayMs = 1000;

        for (int attempt = 1; attempt <= maxRetries; attempt++)
        {
            try
            {
                operation();

                break;
            }
            catch (Exception ex) when (attempt < maxRetries)
            {
                LogError(ex, $"{operationName} failed for '{path}' on attempt {attempt}/{maxRetries}. Retrying...");

                Thread.Sleep(delayMs);
            }
            catch (Exception ex)
            {
                throw new IOException($"{operationName} failed for '{path}' after {maxRetries} attempts.", ex);
            }
        }
    }

    /// <summary>
    /// File.Delete does not throw when the file itself does not exist, so a missing file counts as
    /// success on the first attempt.
    /// </summary>
    protected internal void DeleteFileWithRetry(string path)
    {
        ExecuteFileOperationWithRetry(() => File.Delete(path), "Delete file", path);
    }

    /// <summary>
    /// An existing destination makes File.Move throw on each attempt, so it ends in the wrapping
    /// IOException after the retries.
    /// </summary>
    protected internal void MoveFileWithRetry(string sourceFileName, string destFileName)
    {
        ExecuteFileOperationWithRetry(() => File.Move(sourceFileName, destFileName), "Move file", sourceFileName + " -> " + destFileName);
    }

    /// <summary>
    /// With overwrite set, an existing destination is replaced instead of causing retries.
    /// </summary>
    protected internal void MoveFileWithRetry(string sourceFileName, string destFileName, bool overwrite)
    {
        ExecuteFileOperationWithRetry(() => File.Move(sourceFileName, destFileName, overwrite), "Move file", sourceFileName + " -> " + destFileName);
    }

    /// <summary>
    /// Like Move without overwrite, an existing destination fails all four attempts.
    /// </summary>
    protected internal void CopyFileWithRetry(string sourceFileName, string destFileName)
    {
        ExecuteFileOperationWithRetry(() => File.Copy(sourceFileName, destFileName), "Copy file", sourceFileName + " -> " + destFileName);
    }

    /// <summary>
    /// Sometimes files are still used by other processes due to un-closed stream issues from upstream.
    /// A short retry will prevent a prema workflow exceptions.
    /// </summary>
    protected internal void SerializeDocProcessWithRetry(string path, IDocumentProcess docProcess)
    {
        ExecuteFileOperationWithRetry(() => Crypto.SerializeDocProcess(path, docProcess), "Serialize document process", path);
    }

    /// <summary>
    /// Used by CheckSaveOcrResults, which passes DocProcess.ProcessId through to the serializer.
    /// </summary>
    protected internal void SerializeOcrResultsWithRetry(string path, List<OcrResult> ocrResults, int processId)
    {
        ExecuteFileOperationWithRetry(() => Crypto.SerializeOcrResults(path, ocrResults, processId), "Serialize OCR results", path);
    }

	#endregion

	#region Search MGMT

	public bool IsTagSearch { get; set; }

	public List<string> DocumentSearchTags
	{
		get => _documentSearchTags;
		set
		{
			// Compares references, so assigning the same list instance after changing its contents
			// does nothing. Null or an empty list clears the search text and the match flags.
			// Unlike the text setter, it leaves IsDocumentSearchActive as it was.
			if (_documentSearchTags != value)
            {
                CanDocSearch = true;
                this.LogDebug("Set documentSearchTags {@searchtags}", new { searchTags = value?.ToString() });
                _documentSearchTags = value;
                if (_documentSearchTags == null || _documentSearchTags.Count == 0)
                {
                    ClearSearchDocument();
                    foreach (var doc in Documents)
                    {
                        doc.IsSearchMatchVisibility = false;
                    }
                    DocumentSearchVisibility = false;
                }
            }
		}
	}

	/// <summary>
	/// Rebuilt on every read from all rows.
	/// </summary>
	public List<string> AllDocumentTags => GetAllDocumentTags();

	/// <summary>
	/// Removes duplicates without regard to case and keeps the first spelling in the order of first
	/// appearance. Example: "Invoice" then "invoice" yields only "Invoice".
	/// </summary>
	private List<string> GetAllDocumentTags()
	{
		var retTags = new List<string>();
		foreach (var doc in Documents)
		{
			foreach (var tag in doc.DocumentTags)
			{
				if (!retTags.Contains(tag, StringComparer.OrdinalIgnoreCase))
				{
					retTags.Add(tag);
				}
			}
		}
		return retTags;
	}

	#endregion

	/// <summary>
	/// Only drops the reference. DocProcess.Attachments is untouched, and the next Documents access
	/// returns a new empty collection.
	/// </summary>
	protected void DisposeDocuments()
	{
		_documents = null;
	}

	/// <summary>
	/// Invokes one of the two navigation callbacks without a null check, so the matching one must
	/// be set.
	/// </summary>
	public void NavigateToOverview()
	{
		if (IsOriginDossierManager)
		{
			NavigateToDossierManager();
			return;
		}
		NavigateToBatchCollection();
	}

    #region Log Abstractions

    internal void LogError(Exception ex, string messageTemplate)
	{
		// The doubled braces survive string interpolation as the single Serilog placeholder
		// {ProcessId}, which binds to the first argument. Placeholders in the caller's template
		// bind to any later arguments.
		if (ex != null)
		{
			Log.Error(ex, $"[PID:{{ProcessId}}] {messageTemplate}", ProcessId);
		}
		else
		{
			Log.Error($"[PID:{{ProcessId}}] {messageTemplate}", ProcessId);
		}
	}

    /// <summary>
    /// Same format, but the caller supplies the process id instead of the ProcessId property.
    /// </summary>
    internal void LogErrorMulti(Exception ex, string messageTemplate, int pId)
    {
        
        if (ex != null)
        {
            Log.Error(ex, $"[PID:{{ProcessId}}] {messageTemplate}", pId);
        }
        else
        {
            Log.Error($"[PID:{{ProcessId}}] {messageTemplate}", pId);
        }
    }

    internal void LogDebug(string messageTemplate)
	{
		// The managed thread id is joined as literal text in front of the template, so it is not a
		// named property.
		Log.Debug(Environment.CurrentManagedThreadId.ToString() + $" [PID:{{ProcessId}}] {messageTemplate}", ProcessId);
	}

	internal void LogDebug<T0>(string messageTemplate, T0 prop0)
	{
        Log.Debug(Environment.CurrentManagedThreadId.ToString() + $" [PID:{{ProcessId}}] {messageTemplate}", ProcessId, prop0);
    }

	internal void LogDebug<T0, T1>(string messageTemplate, T0 prop0, T1 prop1)
	{
		Log.Debug(Environment.CurrentManagedThreadId.ToString() + $" [PID:{{ProcessId}}] {messageTemplate}", ProcessId, prop0, prop1);
	}

    internal void LogInformation(string messageTemplate)
    {
        Log.Information($" [PID:{{ProcessId}}] {messageTemplate}", ProcessId);
    }

    internal void LogInformation<T0>(string messageTemplate, T0 prop0)
    {
        Log.Information($"[PID:{{ProcessId}}] {messageTemplate}", ProcessId, prop0);
    }

	internal void LogInformation<T0, T1>(string messageTemplate, T0 prop0, T1 prop1)
	{
		Log.Information($"[PID:{{ProcessId}}] {messageTemplate}", ProcessId, prop0, prop1);
	}

	// More properties than the overloads above take (the zone selection's suspend and save logging).
	internal void LogInformation(string messageTemplate, params object[] propertyValues)
	{
		// Prepend makes ProcessId the first value so it binds to {ProcessId}. C# overload
		// resolution prefers the fixed overloads above, so this form is chosen only for three or
		// more values.
		Log.Information($"[PID:{{ProcessId}}] {messageTemplate}", propertyValues.Prepend(ProcessId).ToArray());
	}

	internal void LogDebug(string messageTemplate, params object[] propertyValues)
	{
		// Same ordering rule as the params form of LogInformation, with the thread id prefix
		// added.
		Log.Debug(Environment.CurrentManagedThreadId.ToString() + $" [PID:{{ProcessId}}] {messageTemplate}", propertyValues.Prepend(ProcessId).ToArray());
	}

	/// <summary>
	/// Logs with an explicit process id and no extra properties.
	/// </summary>
	internal void LogInformationMulti(string messageTemplate, int pId)
	{
		Log.Information($" [PID:{{ProcessId}}] {messageTemplate}", pId);
	}

    #endregion
    /// <summary>
    /// Resolves settings in a chain: the workflow by proc.WorkflowId, the activity by
    /// proc.CurrentActivityId, then the profile by proc.ConfigId and the activity's settings id,
    /// cast to TSettings. Each missing link throws InvalidOperationException with the refresh
    /// guidance. A workflow entry of another type also counts as not found, because of the cast.
    /// </summary>
    protected TSettings LoadWorkflowAndSettings<TSettings>(BaseDocumentProcess proc, List<SettingsProfile> profileCollection)
		where TSettings : class
	{
        if (proc == null)
        {
            throw new InvalidOperationException(
                $"Error loading process {ProcessId}: Document process is missing. " +
                "The workflow and activity settings cannot be resolved.");
        }

		if (ProfilesCollection.WorkflowProfiles == null)
        {
            throw new InvalidOperationException(
                BuildProjectRefreshMessage(proc, "Workflow profile collection is not loaded."));
        }

		var workflow = ProfilesCollection.WorkflowProfiles.FirstOrDefault(p => p.Id == proc.WorkflowId) as Workflow;

		if (workflow == null)
        {
            throw new InvalidOperationException(
                BuildProjectRefreshMessage(proc, $"Workflow with ID '{proc.WorkflowId}' cannot be found in the loaded project profiles."));
        }

		if (workflow.Activities == null)
        {
            throw new InvalidOperationException(
                BuildProjectRefreshMessage(proc, $"Workflow with ID '{proc.WorkflowId}' was found, but its activities are not loaded."));
        }

		var activity = workflow.Activities.FirstOrDefault(p => p.Id == proc.CurrentActivityId);
		if (activity == null)
        {
            throw new InvalidOperationException(
                BuildProjectRefreshMessage(proc, $"Activity with ID '{proc.CurrentActivityId}' cannot be found in workflow '{proc.WorkflowId}'."));
        }

		if (profileCollection == null)
        {
            throw new InvalidOperationException(
                BuildProjectRefreshMessage(proc, $"Settings profile collection for '{typeof(TSettings).Name}' is not loaded."));
        }
        TSettings settings;
		try
        {
			// Exceptions from the lookup are wrapped so the caller always gets an
			// InvalidOperationException, and the original becomes its inner exception.
			settings = ProfilesCollection.GetProfile(profileCollection, proc.ConfigId, activity.ActivitySettingsId) as TSettings;
        }
        catch (Exception ex)
		{
            throw new InvalidOperationException(
                BuildProjectRefreshMessage(proc, $"Profile with ID '{activity.ActivitySettingsId}' cannot be found."), ex);
        }

        // Non-null here means a profile was found but is of a different type, which is reported
        // separately from a missing profile.
        if (settings == null)
        {
            throw new InvalidOperationException(
                BuildProjectRefreshMessage(proc, $"Profile with ID '{activity.ActivitySettingsId}' cannot be resolved as '{typeof(TSettings).Name}'."));
        }

		return settings;
	}

    /// <summary>
    /// The leading id comes from this view model's ProcessId, while the ids that follow come from
    /// proc.
    /// </summary>
    private string BuildProjectRefreshMessage(BaseDocumentProcess proc, string reason)
    {
        return $"Error loading process {ProcessId}: {reason} " +
            $"WorkflowId='{proc.WorkflowId}', CurrentActivityId='{proc.CurrentActivityId}', ConfigId='{proc.ConfigId}'. " +
            "The workflow that belongs to this process is not loaded. " +
            "This usually happens when the project that contains it is missing or was loaded incorrectly. " +
            "Open the Projects screen, refresh the project, and then try loading the process again.";
    }
}
