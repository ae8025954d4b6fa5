/*
 * Abstract base view model for a batch validation preview: it holds the batch's document list,
 * paging, navigation, search state and dialog flags, and tells the view what to redraw through the
 * StateHasChanged callback. The lazily created Documents collection mirrors added and removed
 * items into DocProcess.Attachments, so DocProcess must be set before documents are added. The
 * document navigation methods read the position from CurrentDocument but move by setting
 * CurrentDocumentViewer, then ask the view to scroll the active document into view. Derived
 * classes supply the process, both current-document properties, search, page selection, split
 * insertion, loading of the next document and translation.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Processing.Contracts;
using Brateria.Enterprise.Scripting.Objects;
using Brateria.Enterprise.ValidationPreview.Data.Validation.FieldsViewModels;
using Brateria.Enterprise.ValidationPreview.Data.Validation.StructureViewModels;
using Brateria.Enterprise.ValidationPreview.Pages;
using Brateria.Enterprise.ValidationPreview.Services;
using Serilog;
using SkiaSharp;

namespace Brateria.Enterprise.ValidationPreview.Data
{
	public abstract class BaseBatchViewModel : IBatchViewModel
	{
		#region Properties
		public string Version { get => Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
		public string ProjectBasePath { get; set; }
		/// <summary>
		/// These two flags choose which extraction results FieldInfoCollection lists: the
		/// batch-level ones, the current document's ones, or both.
		/// </summary>
		public bool IsShowBatchFieldsCollectionDialog { get; set; }
		public bool IsShowDocumentFieldsCollectionDialog { get; set; }
		public bool IsShowPageTextDialog { get; set; }
		public bool IsShowBatchErrorDialog { get; set; }
		public string BatchErrorMessage { get; set; }
		internal Action<ViewRegions> StateHasChanged { get; set; }
		internal Action<FieldBaseViewModel> MoveToField { get; set; }
		internal ModalService ModalService { get; set; }
		internal SpinnerService SpinnerService { get; set; }
		protected internal ScriptEventHelperBase ScriptEventHelper { get; set; }
		public LookupDialogOrigins LookupDialogOrigin { get; set; }
		/// <summary>
		/// LoadOcrResults uses this path as the anchor for finding exported OCR result files
		/// locally.
		/// </summary>
		internal string CurrentExternalObjectPath { get; set; }
		internal Action<string, string, string[]> SendMessageAction { get; set; }
		internal Action<string, string, string[]> SendErrorAction { get; set; }
		protected string LastProcessNote { get; set; }
		public bool IsBatchEncrypted { get; set; }
		public abstract BaseDocumentProcess DocProcess { get; set; }
		/// <summary>
		/// Falls back to the bare process id when there is no description, and to an empty string
		/// when there is no process. Example: id 42 and description "Invoice/March" give "42 -
		/// InvoiceMarch"; a cleaned description longer than 35 characters is cut to 35 and followed
		/// by "...".
		/// </summary>
		public string BatchHeader
		{
			get
			{
				if (DocProcess != null)
				{
					if (DocProcess.ProcessTagDescription != null)
					{
						// Splitting on the invalid file-name characters and concatenating the
						// pieces removes those characters.
						var desc = string.Concat(DocProcess.ProcessTagDescription.Split(Path.GetInvalidFileNameChars()));
						if (desc.Length > 35)
						{
							return DocProcess.ProcessId.ToString() + " - " + desc.Substring(0, 35) + "...";
						}
						return DocProcess.ProcessId.ToString() + " - " + desc;
					}
					return DocProcess.ProcessId.ToString();
				}
				return "";
			}
		}
		bool _isShowAdminButtons = false;
		public bool IsShowAdminButtons
		{
			get => _isShowAdminButtons;
			set
			{
				// Any assignment flips the flag, whatever value is assigned, and then redraws all
				// regions.
				_isShowAdminButtons = !_isShowAdminButtons;
				StateHasChanged?.Invoke(ViewRegions.All);
			}
		}
		private bool _isEnableHighContrast = false;
		public bool IsEnableHighContrast
		{
			get => _isEnableHighContrast;
			set
			{
				_isEnableHighContrast = value;
				StateHasChanged(ViewRegions.All);
				StateHasChanged(ViewRegions.Zones);
			}
		}
		private bool _isAutoLoadNextBatch = false;
		public bool IsAutoLoadNextBatch
		{
			get => _isAutoLoadNextBatch;
			set => _isAutoLoadNextBatch = value;
		}
		public bool IsLookupVisible { get; set; }
		public SCLookupDialog LookupDialog { get; set; }
		private ObservableCollection<TreeDocumentViewModel> _documents;
		public ObservableCollection<TreeDocumentViewModel> Documents
		{
			get
			{
				// The handler is attached only when the collection is created. After
				// DisposeDocuments clears the field, the next read builds a new collection with
				// the handler attached, but the dropped collection raises no Remove events, so
				// nothing is taken out of DocProcess.Attachments.
				if (_documents == null)
				{
					_documents = new ObservableCollection<TreeDocumentViewModel>();
					_documents.CollectionChanged += Documents_CollectionChanged;
				}
				return _documents;
			}
		}
		/// <summary>
		/// Only the first item of NewItems or OldItems is mirrored, and inserts reuse the
		/// collection index, so Attachments must stay in the same order as Documents. Clear raises
		/// Reset and leaves Attachments untouched. Replace falls to the default branch and throws.
		/// </summary>
		protected void Documents_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			//reflect changes to documents collection in process object
			switch (e.Action)
			{
				case System.Collections.Specialized.NotifyCollectionChangedAction.Add:
					var doc = ((TreeDocumentViewModel)e.NewItems[0]).Document;
					DocProcess.Attachments.Insert(e.NewStartingIndex, doc);
					break;
				case System.Collections.Specialized.NotifyCollectionChangedAction.Move:
					// not implemented
					break;
				case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
					var docvm = e.OldItems[0] as TreeDocumentViewModel;
					DocProcess.Attachments.Remove(docvm.Document);
					break;
				case System.Collections.Specialized.NotifyCollectionChangedAction.Reset:
					// not implemented
					break;
				default:
					throw new Exception("Unhandled documents observablecollection action: " + e.Action.ToString());
			}
		}
		public int DocumentCount { get => Documents.Count; }
		/// <summary>
		/// The index is 1-based: "3" with five documents sets the index to 3 and shows
		/// Documents[2]. Text that does not parse and out-of-range numbers are ignored without any
		/// message.
		/// </summary>
		public void SetDocumentIndexViewer(object sIndex)
		{
			try
			{
				var doc = int.Parse(sIndex.ToString());
				if (doc > 0 && doc <= DocumentCount)
				{
					DocumentIndexViewer = doc;
					CurrentDocumentViewer = Documents[doc - 1];
				}
			}
			catch (Exception)
			{ }
		}
		public int DocumentIndexViewer { get; set; }
		private int _documentsPagerIndex;
		public int DocumentsPagerIndex
		{
			get => _documentsPagerIndex;
			set
			{
				if (_documentsPagerIndex != value)
				{
					_documentsPagerIndex = value;
					Log.Debug("Set documentsPagerIndex {@documentspagerindex}", value);
					StateHasChanged(ViewRegions.Documents);
				}
			}
		}
		/// <summary>
		/// Ceiling division: 31 documents at 15 per page give 2 full pages plus a remainder, so 3
		/// pages, while 30 give exactly 2 and an empty list gives 0. DocumentsPerPage must not be
		/// zero.
		/// </summary>
		public int DocumentsPagerCount
		{
			get
			{
				if (DocumentCount % DocumentsPerPage == 0)
					return DocumentCount / DocumentsPerPage;
				return DocumentCount / DocumentsPerPage + 1;
			}
		}
		/// <summary>
		/// This property is write-only, and -1 means no selection. The pager page is 1-based and is
		/// written to the field directly, so no Documents redraw is raised. Example: index 16 at 15
		/// per page gives page 2.
		/// </summary>
		public int SelectedPageIndex
		{
			set
			{
				if (value != -1)
				{
					// compares values to prevent infinite recursion
					if (value != Documents.IndexOf(CurrentDocument))
					{
						CurrentDocument = Documents[value];
						Log.Debug("Set selectedPageIndex {@documentspagerindex}", value);
					}
					_documentsPagerIndex = (value / DocumentsPerPage) + 1;
				}
			}
		}
		public abstract TreeDocumentViewModel CurrentDocument { get; set; }
		public abstract TreeDocumentViewModel CurrentDocumentViewer { get; set; }
		#endregion

		#region Methods
		internal void SendMessage(string message, string[] parameters = default, string title = "")
		{
			// Parameters are passed on in the order title, message, parameters. The call does
			// nothing when no handler is attached.
			SendMessageAction?.Invoke(title, message, parameters);
		}
		internal void SendError(string message, string[] parameters = default, string title = "")
		{
			SendErrorAction?.Invoke(title, message, parameters);
		}
		internal AfterRenderActions AfterRenderAction { get; set; }
		/// <summary>
		/// Switches current state of documents list
		/// </summary>
		internal void ToggleDocumentsMenuCollapse()
		{
			IsDocumentsMenuExpanded = !IsDocumentsMenuExpanded;
			// Asks the view to resize the canvas after its next render.
			AfterRenderAction = AfterRenderActions.ResizeCanvas;
		}
		/// <summary>
		/// The list is rebuilt on every read. Batch results come first, then the current document's
		/// results, each sorted by field name. Pipe separators in a value become line breaks, and
		/// the alternatives' display values are joined one per line. If an exception occurs, it is
		/// logged and the entries gathered so far are returned.
		/// </summary>
		public List<FieldCollInfo> FieldInfoCollection
		{
			get
			{
				Log.Debug("Get FieldInfoCollection");
				var fieldInfos = new List<FieldCollInfo>();
				try
				{
					if (IsShowBatchFieldsCollectionDialog)
					{
						// data fields
						foreach (var ds in DocProcess.ExtractionResults.Results.OrderBy(p => p.ExtractionField.Name))
						{
							fieldInfos.Add(
								new FieldCollInfo()
								{
									Key = ds.ExtractionField.Name,
									Value = ds.Value.Replace("|", Environment.NewLine),
									DisplayValue = string.Join(Environment.NewLine, ds.Alternatives.Select(p => p.DisplayValue))
								});
						}
					}
					if (IsShowDocumentFieldsCollectionDialog && CurrentDocument != null)
					{
						WorkflowDocument doc = CurrentDocument.Document;
						// data fields
						foreach (IExtractionResult ds in doc.ExtractionResults.Results.OrderBy(p => p.ExtractionField.Name))
						{
							fieldInfos.Add(
								new FieldCollInfo()
								{
									Key = ds.ExtractionField.Name,
									Value = ds.Value.Replace("|", Environment.NewLine),
									DisplayValue = string.Join(Environment.NewLine, ds.Alternatives.Select(p => p.DisplayValue))
								});
						}
					}
					Log.Debug("End FieldInfoCollection");
				}
				catch (Exception e)
				{
					Log.Error(e, "Error loading FieldInfoCollection");
				}
				return fieldInfos;
			}
		}
		internal void SelectPrevDocument()
		{
			Log.Debug("Start SelectPrevDocument");
			try
			{
				// A null CurrentDocument counts as position 0, so there is no previous document to
				// move to. If the document is missing from the list, IndexOf returns -1, which
				// also blocks the move.
				int selectedindex = 0;
				if (CurrentDocument != null)
				{
					selectedindex = Documents.IndexOf(CurrentDocument);
				}
				if (selectedindex > 0)
				{
					CurrentDocumentViewer = Documents[selectedindex - 1];
				}
				StateHasChanged?.Invoke(ViewRegions.ActiveDocIntoView);
				Log.Debug("End SelectPrevDocument");
			}
			catch (Exception e)
			{
				Log.Error(e, "Error moving to previous document");
				SendError("Message_Error_MoveToDocument", new string[] { "Move_Previous" });
			}
		}
		internal void SelectNextDocument()
		{
			Log.Debug("Start SelectNextDocument");
			try
			{
				// A null CurrentDocument counts as position 0, so the move goes to the second
				// document. A CurrentDocument that is missing from the list gives -1, so the move
				// goes to the first.
				int selectedindex = 0;
				if (CurrentDocument != null)
				{
					selectedindex = Documents.IndexOf(CurrentDocument);
				}
				if (selectedindex < (Documents.Count - 1))
				{
					CurrentDocumentViewer = Documents[selectedindex + 1];
				}
				StateHasChanged?.Invoke(ViewRegions.ActiveDocIntoView);
				Log.Debug("End SelectNextDocument");
			}
			catch (Exception e)
			{
				Log.Error(e, "Error moving to next document");
				SendError("Message_Error_MoveToDocument", new string[] { "Move_Next" });
			}
		}
		internal void SelectPrevDocumentSearch()
		{
			Log.Debug("Start SelectPrevDocumentSearch");
			try
			{
				int selectedindex = 0;
				if (CurrentDocument != null)
				{
					selectedindex = Documents.IndexOf(CurrentDocument);
				}
				if (Documents.Any(p => p.IsSearchMatchVisibility))
				{
					// Scans backward from the document before the current one to the nearest
					// search match, without wrapping around. When nothing matches, the selection
					// and view stay unchanged.
					for (int i = selectedindex - 1; i >= 0; i--)
					{
						if (Documents[i].IsSearchMatchVisibility)
						{
							CurrentDocumentViewer = Documents[i];
							StateHasChanged?.Invoke(ViewRegions.ActiveDocIntoView);
							Log.Debug("End SelectPrevDocumentSearch");
							return;
						}
					}
				}
				Log.Debug($"No SelectPrevDocumentSearch");
			}
			catch (Exception e)
			{
				Log.Error(e, "Error moving to previous search document");
				SendError("Message_Error_MoveToDocument", new string[] { "Move_Previous_Search" });
			}
		}
		internal void SelectNextDocumentSearch()
		{
			Log.Debug("Start SelectNextDocumentSearch");
			try
			{
				int selectedindex = 0;
				if (CurrentDocument != null)
				{
					selectedindex = Documents.IndexOf(CurrentDocument);
				}
				if (Documents.Any(p => p.IsSearchMatchVisibility))
				{
					// Scans forward to the nearest match after the current document, without
					// wrapping. The _documents field is the same collection that the Documents
					// read above created.
					for (int i = selectedindex + 1; i < Documents.Count; i++)
					{
						if (_documents[i].IsSearchMatchVisibility)
						{
							CurrentDocumentViewer = Documents[i];
							StateHasChanged?.Invoke(ViewRegions.ActiveDocIntoView);
							Log.Debug("End SelectNextDocumentSearch");
							return;
						}
					}
				}
				Log.Debug($"No SelectNextDocumentSearch");
			}
			catch (Exception e)
			{
				Log.Error(e, "Error moving to next search document");
				SendError("Message_Error_MoveToDocument", new string[] { "Move_Next_Search" });
			}
		}
		internal void SelectPrevDocumentsPage()
		{
			// The pager is 1-based, so page 1 is the lower bound. Going through the property
			// setter triggers the Documents redraw.
			if (_documentsPagerIndex > 1)
			{
				DocumentsPagerIndex--;
			}
		}
		internal void SelectNextDocumentsPage()
		{
			var lastpage = DocumentsPagerCount;
			// DocumentsPagerCount is the upper bound, so an empty list, which has 0 pages, never
			// advances.
			if (DocumentsPagerIndex < lastpage)
			{
				DocumentsPagerIndex++;
			}
		}
		protected internal void LoadOcrResults(WorkflowDocument doc)
		{
			if (doc == null)
				return;
			if (doc.Media.Any())
			{
				// Work is done only when the document's first medium has no OCR results loaded.
				if (doc.Media[0].OcrResults == null || !doc.Media[0].OcrResults.Any())
				{
					Log.Debug("Start LoadOcrResults {@documentid}", doc.DocumentId);

					try
					{
						// cleanup loaded ocr results that are already exported externally
						foreach (var inndoc in DocProcess.AllDocumentsAllLevels)
						{
							foreach (var media in inndoc.Media.Where(p => (!string.IsNullOrWhiteSpace(p.OcrResultsExportFile))))
							{
								media.OcrResults?.Clear();
								media.OcrResults = null;
							}
						}
						// load from deserialize files
						// get folder structure and replace workingfolder with dirinfo of externaobjectpath
						foreach (var media in doc.Media.Where(p => (!string.IsNullOrWhiteSpace(p.OcrResultsExportFile))))
						{
							var filepath = media.OcrResultsExportFile;
							// new data export tmp file status
							if (File.Exists(filepath + ".tmp"))
							{
								filepath += ".tmp";
							}
							// Maps the session working folder onto the directory three levels
							// above the external object path. Example: "C:\a\b\c\obj" gives
							// "c:\a", so "D:\work\s1\p" with working folder "D:\work" becomes
							// "c:\a\s1\p". The whole path is lowercased before the replacement.
							var mediafolderpath = Directory.GetParent(CurrentExternalObjectPath).Parent.Parent.FullName.ToLower();
							var localpath = filepath.ToLower().Replace(DocProcess.SessionWorkingFolder.ToLower(), mediafolderpath);
							media.OcrResults = Crypto.DeserializeOcrResults(localpath);
						}
					}
					catch (Exception e)
					{
						Log.Error(e, "Error loading OCR results");
					}
					Log.Debug("End LoadOcrResults");
				}
			}
		}
		/// <summary>
		/// This is the page size for the document pager and the divisor in DocumentsPagerCount and
		/// SelectedPageIndex.
		/// </summary>
		public int DocumentsPerPage { get; set; } = 15;
		internal bool IsDocumentsMenuExpanded { get; set; } = true;
		#endregion
		#region Methods database
		internal List<Guid> DocumentLoadedProcessedIds { get; } = new List<Guid>();
		#endregion
		#region search
		/// <summary>
		/// Do not search after setting text programatically
		/// </summary>
		protected bool CanDocSearch { get; set; }
		private string _documentSearchText = "";

		public string DocumentSearchText
		{
			get => _documentSearchText;
			// The equality check also ends the recursion of a blank value: ClearSearchDocument
			// assigns "", the setter runs again, and its next assignment of "" returns early.
			// Clearing the match flags therefore runs twice. Non-blank text only records the text
			// and enables searching; SearchDocument runs the search.
			set
			{
				if (_documentSearchText == value)
					return;
				CanDocSearch = true;
				Log.Debug("Set documentSearchText {@searchtext}", value);
				_documentSearchText = value;
				if (string.IsNullOrWhiteSpace(_documentSearchText))
				{
					ClearSearchDocument();
					foreach (var item in Documents)
						item.IsSearchMatchVisibility = false;
					DocumentSearchVisibility = false;
				}
			}
		}
		public bool DocumentSearchVisibility { get; set; }
		/// <summary>
		/// The count is recomputed from the match flags on each read.
		/// </summary>
		public int DocumentSearchCount { get => Documents.Where(p => p.IsSearchMatchVisibility).Count(); }
		public int DocumentSearchIndexViewer { get; set; }
		/// <summary>
		/// Unlike most other callers, this invokes StateHasChanged without a null check, so the
		/// callback must be set first.
		/// </summary>
		protected internal void ClearSearchDocument()
		{
			DocumentSearchText = "";
			StateHasChanged.Invoke(ViewRegions.Documents);
		}
		protected internal abstract void SearchDocument();
		#endregion
		#region methods
		/// <summary>
		/// Only the reference is dropped; see the Documents getter for what follows.
		/// </summary>
		protected void DisposeDocuments()
		{
			_documents = null;
		}

		protected internal abstract void SetCurrentPageIndex(int index);

		protected internal abstract void InsertSplitDocument(WorkflowDocument document, WorkflowDocument splitDoc);

		internal abstract Task<bool> MoveToNextDocument();
		public abstract string GetTranslation(string text);
		public object Lock { get; set; } = new object();

		#endregion
		protected Dictionary<string, string> TempFilesList = new Dictionary<string, string>();
		protected BaseBatchViewModel() { }
	}
}
