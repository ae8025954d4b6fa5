/*
 * Drives a Blazor inventory query page. It builds a SQL command either from filter settings or
 * from a saved query with typed parameters, runs it one 100-row page at a time, and keeps a
 * server-side selection of result targets through an injected coordinator. Selected targets become
 * a prepared bulk operation that is confirmed, executed with progress callbacks and reloaded; a
 * delete is also followed by file cleanup. Each successful run stores the query text, parameters
 * and repository connection it used, and the selection and access-label steps compare that
 * snapshot with the current repository. One cancellation source is replaced whenever the filters
 * or the saved query change, so results still in flight are dropped, and QueryBusy keeps user
 * actions from overlapping.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Portal.Data.Inventory;
using Brateria.Enterprise.Portal.Services;
using Brateria.Enterprise.Portal.Services.SelectionList;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Routing;
using NpgsqlTypes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Brateria.Enterprise.Repository.Entities;
using Brateria.Enterprise.Repository.Workflows;
using Telerik.Blazor.Components;

namespace Brateria.Enterprise.Portal.Pages
{
	public class InventoryQueryModel : CompBase<InventoryPageResources>
	{
		[Inject]
		private IServiceScopeFactory ScopeFactory { get; set; }
		[Inject]
		private IInventoryService InventoryService { get; set; }
		[Inject]
		private SpinnerService SpinnerService { get; set; }
		[Inject]
		private IJSRuntime JSRuntime { get; set; }
		[Inject]
		private InventoryQueryExportTickets ExportTickets { get; set; }
		[Inject]
		private IInventoryRepositoryContextFactory RepositoryContextFactory { get; set; }
		[Inject]
		private NavigationManager Navigation { get; set; }
		/// <summary>
		/// Set for the whole of each query, paging, selection, label or bulk step. Most entry
		/// points return early while it is true, and the Can* properties include it so the UI
		/// disables buttons during the work.
		/// </summary>
		protected bool QueryBusy { get; private set; }
		[CascadingParameter]
		private Task<AuthenticationState> AuthenticationStateTask { get; set; }
		/// <summary>
		/// Labels the current user may pick for the repository last loaded by
		/// LoadAccessLabelOptionsAsync. Their names are also the values that filter compilation and
		/// AccessLabels list parameters receive.
		/// </summary>
		protected IReadOnlyList<InventoryAccessLabelChoice> AccessLabelChoices { get; set; } = [];
		/// <summary>
		/// Label text per document folder id, filled only for the folder rows on the current page.
		/// It is cleared whenever the query, the page or the repository changes.
		/// </summary>
		protected Dictionary<long, string> FolderAccessLabels { get; } = [];
		protected IReadOnlyList<InventoryAccessLabelUsage> AccessLabelUsage { get; set; } = [];
		protected InventoryQueryFilters Filters { get; set; } = new();
		protected string ExtensionInput { get; set; } = string.Empty;
		/// <summary>
		/// Display text for each duplicate filter option, keyed by the enum value the filter
		/// stores.
		/// </summary>
		protected IReadOnlyDictionary<InventoryDuplicateFilter, string> DuplicateChoices { get; } =
			new Dictionary<InventoryDuplicateFilter, string>
			{
				[InventoryDuplicateFilter.All] = "Alles meenemen",
				[InventoryDuplicateFilter.Originals] = "Enkel originelen",
				[InventoryDuplicateFilter.Duplicates] = "Enkel duplicaten",
				[InventoryDuplicateFilter.Unassessed] = "Nog niet beoordeeld"
			};
		[Inject]
		private InventoryAccessLabelService AccessLabels { get; set; }
		/// <summary>
		/// True only for users whose claims include global admin (set in OnAfterRenderAsync). It
		/// also decides whether label usage counts are loaded at all.
		/// </summary>
		protected bool CanManageAccessLabels { get; set; }
		protected Guid? SelectedAccessLabelId { get; set; }
		/// <summary>
		/// Only cleared in the shown code, never assigned a value. ConfirmLabelReplacementAsync
		/// runs only when it is non-null.
		/// </summary>
		protected FolderAccessLabelChange PendingLabelChange { get; set; }
		/// <summary>
		/// Inventory id returned together with the label choices. Guid.Empty means no label
		/// inventory exists for the repository, and that blocks every label action.
		/// </summary>
		private Guid labelInventoryId;
		/// <summary>
		/// Repository name the label data was loaded for. LabelRepositoryMatches compares it with
		/// the current repository.
		/// </summary>
		private string labelRepositoryName;
		private int labelSelectionVersion;
		private void InvalidateLabelConfirmation()
		{
			// Bumped on every invalidation, in the same place where any pending label confirmation
			// is dropped.
			labelSelectionVersion++;
			PendingLabelChange = null;
		}
		/// <summary>
		/// True only when the labels were loaded for the current repository name and the last query
		/// ran against the current connection string. Both must hold, because a label change is
		/// applied to the folders from that query result.
		/// </summary>
		protected bool LabelRepositoryMatches =>
			labelRepositoryName == RepositoryContextFactory.CurrentRepository?.Name &&
			executedRepositoryConnection == RepositoryContextFactory.CurrentRepository?.ConnectionString;
		/// <summary>
		/// Gates label actions. The result must be folders, at least one target must be selected,
		/// and the chosen label must still be among the loaded choices, because the choices can
		/// change after a reload.
		/// </summary>
		protected bool CanExecuteAccessLabelAction =>
			CanManageAccessLabels &&
			!QueryBusy &&
			labelInventoryId != Guid.Empty &&
			LabelRepositoryMatches &&
			LastQueryResult?.TargetType == InventoryQueryTargetType.DocumentFolder &&
			SelectedCount > 0 &&
			SelectedAccessLabelId.HasValue &&
			AccessLabelChoices.Any(x => x.Id == SelectedAccessLabelId);
		/// <summary>
		/// Shows usage for the chosen label, for example "4 folder(s), 2 rol(len)". It is empty
		/// when no label is chosen or when usage was not loaded, which is the case for non-admins.
		/// </summary>
		protected string SelectedAccessLabelUsage =>
			SelectedAccessLabelId is { } id &&
			AccessLabelUsage.FirstOrDefault(x => x.Id == id) is { } usage
				? $"{usage.FolderCount} folder(s), {usage.Roles.Count} rol(len)"
				: "";
		protected void AccessLabelChanged(Guid? id)
		{
			SelectedAccessLabelId = id;
			// A new label makes any earlier confirmation and any prepared bulk operation stale, so
			// both are discarded.
			InvalidateLabelConfirmation();
			ActionSettingsChanged();
		}
		protected void CancelLabelReplacement() => InvalidateLabelConfirmation();
		protected async Task OnRepositoryChanged()
		{
			// Clearing readiness first makes CanExecuteQuery false while the new repository's
			// lists are loading.
			ReferenceDataReady = false;
			Filters = new();
			ExtensionInput = string.Empty;
			// This runs before executedRepositoryConnection is cleared, because
			// OnSavedQueryChanged tells the old server-side selection to change on the connection
			// it was created with.
			await OnSavedQueryChanged(null);
			executedRepositoryConnection = null;
			labelInventoryId = Guid.Empty;
			labelRepositoryName = null;
			AccessLabelChoices = [];
			AccessLabelUsage = [];
			SelectedAccessLabelId = null;
			SelectedCollectionId = null;
			SelectedProcessStepId = null;
			SelectedCustomTagIds = [];
			Collections = [];
			ProcessSteps = [];
			SavedQueries = [];
			CustomTags = [];
			LastClickedRow = null;
			DocumentHistoryItems = null;
			HistoryDocumentId = null;
			// A load failure leaves ReferenceDataReady false, so queries stay disabled until the
			// repository loads successfully.
			try
			{
				await LoadReferenceDataAsync();
				await RestoreOperationAsync();
			}
			catch (Exception error)
			{
				LogError(error, "Repository laden mislukt");
				SendError("De repository kon niet worden geladen. Controleer de verbinding.");
			}
		}
		private async Task LoadAccessLabelOptionsAsync()
		{
			// Name and connection are captured before any await, so results that arrive after the
			// user has switched repository can be recognised and dropped.
			var name = RepositoryContextFactory.CurrentRepository?.Name;
			var connection = RepositoryContextFactory.CurrentRepository?.ConnectionString;
			var (id, choices) = await AccessLabels.OptionsForRepositoryAsync((await AuthenticationStateTask).User, name);
			// Usage is fetched only for label managers and only when a label inventory exists;
			// otherwise the list is empty.
			var usage = CanManageAccessLabels && id != Guid.Empty
				? await AccessLabels.ListAsync((await AuthenticationStateTask).User, id)
				: [];
			// If the repository changed during the awaits, these results belong to the old
			// repository and nothing is stored.
			if (name != RepositoryContextFactory.CurrentRepository?.Name || connection != RepositoryContextFactory.CurrentRepository?.ConnectionString)
				return;
			labelRepositoryName = name;
			labelInventoryId = id;
			AccessLabelChoices = choices;
			// A previously chosen label that is no longer offered is deselected, so
			// CanExecuteAccessLabelAction cannot act on a stale id.
			if (!AccessLabelChoices.Any(x => x.Id == SelectedAccessLabelId))
				SelectedAccessLabelId = null;
			AccessLabelUsage = usage;
		}
		private async Task RefreshFolderAccessLabelsAsync()
		{
			// Cleared first, so that every early return below leaves no labels from an older page
			// or repository on screen.
			FolderAccessLabels.Clear();
			if (!LabelRepositoryMatches)
			{
				InvalidateLabelConfirmation();
				return;
			}
			// Labels apply only to folder results of a repository that has a label inventory.
			if (labelInventoryId == Guid.Empty || LastQueryResult?.TargetType != InventoryQueryTargetType.DocumentFolder)
				return;
			var result = LastQueryResult!;
			// A folder can appear on several rows, so the ids are deduplicated before the lookup.
			// For rows with folder ids 7, 7 and 9 the request is [7, 9].
			var ids = result.Rows.Where(x => x.DocumentFolderId.HasValue).Select(x => x.DocumentFolderId!.Value).Distinct().ToArray();
			if (ids.Length == 0)
				return;
			var labels = await AccessLabels.ReadFoldersAsync((await AuthenticationStateTask).User, labelInventoryId, ids);
			// While the lookup was running, a new query, a new page or a repository switch may
			// have replaced LastQueryResult. Filling the dictionary then would attach labels to
			// the wrong rows.
			if (!LabelRepositoryMatches || !ReferenceEquals(result, LastQueryResult))
				return;
			foreach (var label in labels) FolderAccessLabels[label.Id] = label.Label;
		}
		protected Task MutateAccessLabelAsync(bool remove) => PrepareLabelAsync(remove);
		protected async Task ConfirmLabelReplacementAsync()
		{
			// Re-checked at confirm time because the repository, the result or the selection may
			// have changed since the change was prepared.
			if (!CanExecuteAccessLabelAction || PendingLabelChange == null)
			{
				PendingLabelChange = null;
				return;
			}
			var change = PendingLabelChange;
			// Cleared before the await, so a second confirm during the apply finds nothing
			// pending.
			PendingLabelChange = null;
			QueryBusy = true;
			try
			{
				await ApplyAccessLabelChangeAsync(change, true);
			}
			catch (Exception error)
			{
				await HandleLabelErrorAsync(error);
			}
			finally
			{
				QueryBusy = false;
			}
		}
		private async Task HandleLabelErrorAsync(Exception error)
		{
			// After a failed label change the pending confirmation is dropped and the rows on the
			// visible page are shown as unselected. The server-side selection object itself is not
			// changed here.
			InvalidateLabelConfirmation();
			if (LastQueryResult is { } result)
				foreach (var row in result.Rows)
					row.IsSelected = false;
			LogError(error, "Folderlabels wijzigen mislukt");
			// InvalidOperationException messages are shown as they are, because this class raises
			// them with user-facing text (see ApplyAccessLabelChangeAsync). Other errors get a
			// generic message.
			SendError(error is InvalidOperationException ? error.Message : "Accesslabels konden niet worden verwerkt. Controleer je rechten en de repositoryverbinding.");
			try
			{
				await LoadAccessLabelOptionsAsync();
				await RefreshFolderAccessLabelsAsync();
			}
			catch (Exception refreshError)
			{
				FolderAccessLabels.Clear();
				LogError(refreshError, "Folderlabels herladen mislukt");
			}
		}
		private async Task ApplyAccessLabelChangeAsync(FolderAccessLabelChange change, bool confirmed)
		{
			// The change must target the label inventory of the repository that is still current.
			// Otherwise the thrown message reaches the user through HandleLabelErrorAsync.
			if (!LabelRepositoryMatches || change.InventoryId != labelInventoryId)
				throw new InvalidOperationException("De repository is gewijzigd. Voer de query opnieuw uit.");
			var changed = await AccessLabels.ApplyAsync((await AuthenticationStateTask).User, change, confirmed);
			// The options and usage are reloaded and then the page's folder labels, so the counts
			// and the row labels reflect the applied change.
			await LoadAccessLabelOptionsAsync();
			await RefreshFolderAccessLabelsAsync();
			SendMessage($"Accesslabel bijgewerkt voor {changed} folder(s).");
		}
		protected InventoryQueryMode QueryMode { get; set; }
		protected bool ReferenceDataReady { get; set; }
		protected string SearchError { get; set; }
		protected string ParameterDefinitionError { get; set; }
		protected InventoryQueryCommand SqlPreview { get; set; }
		/// <summary>
		/// Indented JSON array of the command's parameters, each with an @-prefixed name, a
		/// readable type and the value. It is empty when no preview is shown.
		/// </summary>
		protected string SqlParameterPreview =>
			SqlPreview == null
				? string.Empty
				: System.Text.Json.JsonSerializer.Serialize(
					SqlPreview.Parameters.Select(x => new
					{
						name = "@" + x.Name,
						type = ParameterTypeName(x.DbType),
						value = x.Value
					}),
					new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
		/// <summary>
		/// Builds a readable type name from the Npgsql flags. The Array flag is split off and
		/// becomes a "[]" suffix: Bigint | Array gives "bigint[]", Text gives "text", and a null
		/// type gives "automatisch".
		/// </summary>
		private static string ParameterTypeName(NpgsqlDbType? parameterType)
		{
			if (parameterType is not { } raw)
				return "automatisch";
			var isArray = (raw & NpgsqlDbType.Array) != 0;
			var value = raw & ~NpgsqlDbType.Array;
			var name = value switch
			{
				NpgsqlDbType.Integer => "integer",
				NpgsqlDbType.Bigint => "bigint",
				NpgsqlDbType.Text => "text",
				_ => value.ToString().ToLowerInvariant()
			};
			return name + (isArray ? "[]" : string.Empty);
		}
		/// <summary>
		/// The fixed extension list plus any extensions already in the filter, deduplicated without
		/// regard to case and then sorted. Because Distinct keeps the first occurrence, a filter
		/// entry "PDF" collapses into the built-in "pdf".
		/// </summary>
		protected IEnumerable<string> ExtensionChoices =>
			new[] { "pdf", "doc", "docx", "xls", "xlsx", "ppt", "pptx", "txt", "csv", "msg", "eml", "jpg", "png", "tif", "zip" }
				.Concat(Filters.Extensions)
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.OrderBy(x => x);
		protected async Task ChangeQueryModeAsync(InventoryQueryMode mode)
		{
			// Choosing the current mode again does nothing, so results are not reset for no
			// reason.
			if (QueryBusy || mode == QueryMode)
				return;
			QueryMode = mode;
			await FiltersChangedAsync();
		}
		protected async Task SetResultTypeAsync(InventoryQueryTargetType target)
		{
			if (QueryBusy)
				return;
			Filters.TargetType = target;
			await FiltersChangedAsync();
		}
		protected async Task FiltersChangedAsync()
		{
			// Cancelling and replacing the source makes any query in flight see a different
			// instance from the one it captured, so its result is thrown away (see
			// ExecuteQueryAsync).
			queryCancellation.Cancel();
			queryCancellation.Dispose();
			queryCancellation = new();
			SearchError = null;
			await QueryParametersChanged();
		}
		protected async Task ResetFiltersAsync()
		{
			if (QueryBusy)
				return;
			Filters = new();
			ExtensionInput = string.Empty;
			await FiltersChangedAsync();
		}
		protected async Task AddExtensionAsync()
		{
			if (QueryBusy)
				return;
			try
			{
				// NormalizeExtension throws InvalidOperationException on bad input. The catch then
				// shows the message and keeps ExtensionInput, so the user can correct it.
				var extension = InventoryQueryFilterCompiler.NormalizeExtension(ExtensionInput);
				// An extension already present in another case is not added twice, but the input
				// is still cleared and the filters are treated as changed.
				if (!Filters.Extensions.Contains(extension, StringComparer.OrdinalIgnoreCase))
					Filters.Extensions.Add(extension);
				ExtensionInput = string.Empty;
				await FiltersChangedAsync();
			}
			catch (InvalidOperationException error)
			{
				SearchError = error.Message;
			}
		}
		protected void ToggleSqlPreview()
		{
			// Acts as a toggle: an open preview is closed without rebuilding.
			if (SqlPreview != null)
			{
				SqlPreview = null;
				return;
			}
			try
			{
				SearchError = null;
				// Builds the command without running it. A null result means parameter values were
				// invalid and an error was already sent, so the preview stays closed.
				SqlPreview = BuildSearchCommand();
			}
			catch (InvalidOperationException error)
			{
				SearchError = error.Message;
			}
		}
		private InventoryQueryCommand BuildSearchCommand()
		{
			// In filter mode, every selected id must still exist in the loaded lists before
			// compiling. The label id-to-name map lets the compiler use label names.
			if (QueryMode == InventoryQueryMode.Filters)
			{
				ValidateFilterIds(Filters.ProcessStepIds, ProcessSteps.Select(x => x.Id));
				ValidateFilterIds(Filters.CollectionIds, Collections.Select(x => x.Id));
				ValidateFilterIds(Filters.TagIds, CustomTags.Select(x => x.Id));
				return InventoryQueryFilterCompiler.Compile(
					Filters,
					AccessLabelChoices.ToDictionary(x => x.Id, x => x.Name));
			}
			// A saved query whose parameter definitions could not be parsed cannot be run. Its
			// parse message is raised so the caller shows it as the search error.
			if (ParameterDefinitionError != null)
				throw new InvalidOperationException(ParameterDefinitionError);
			if (SelectedSavedQuery == null)
				throw new InvalidOperationException("Selecteer een opgeslagen query.");
			if (string.IsNullOrWhiteSpace(SelectedSavedQuery.QueryText))
				throw new InvalidOperationException("De opgeslagen query is leeg.");
			var parameterValues = TryBuildQueryParameterValues();
			// Null means at least one parameter value was missing or invalid.
			// TryGetQueryParameterValue has already reported which one.
			return parameterValues == null
				? null
				: new InventoryQueryCommand(SelectedSavedQuery.QueryText, parameterValues);
		}
		private static void ValidateFilterIds(IEnumerable<long> ids, IEnumerable<long> available)
		{
			// Throws if any requested id is missing from the available ids. An empty request
			// always passes; for example [3, 8] against [3, 5] fails because 8 is missing.
			if (ids.Except(available).Any())
				throw new InvalidOperationException("Een filterwaarde bestaat niet meer in deze repository. Vernieuw de lijst.");
		}
		private bool TryGetListParameterValue(InventoryQueryParameterInput parameter, out object value)
		{
			value = null;
			try
			{
				// Duplicate ids are removed first, so [4, 4, 6] becomes [4, 6].
				var ids = parameter.IdValues.Distinct().ToArray();
				switch (parameter.ListKind)
				{
					case InventoryQueryListKind.States:
						// Any value that is not a defined DocumentState makes the parameter
						// invalid.
						if (parameter.StateValues.Any(x => !Enum.IsDefined(typeof(DocumentState), x)))
							return false;
						// States are passed as a distinct int array. When nothing is chosen, value
						// stays null and AllowNull decides the result at the end.
						if (parameter.StateValues.Count > 0)
							value = parameter.StateValues.Select(x => (int)x).Distinct().ToArray();
						break;
					case InventoryQueryListKind.ProcessStepIds:
					case InventoryQueryListKind.ProcessStepNames:
						// ValidateFilterIds throws for unknown ids, and so does Single if a step
						// id occurs zero or several times. Both end up in the catch below and
						// return false.
						ValidateFilterIds(ids, ProcessSteps.Select(x => x.Id));
						if (ids.Length != 0)
							value = parameter.ListKind == InventoryQueryListKind.ProcessStepIds
								? ids
								: ids.Select(id => ProcessSteps.Single(x => x.Id == id).StepName).ToArray();
						break;
					case InventoryQueryListKind.CollectionIds:
						ValidateFilterIds(ids, Collections.Select(x => x.Id));
						if (ids.Length != 0)
							value = ids;
						break;
					case InventoryQueryListKind.TagIds:
						ValidateFilterIds(ids, CustomTags.Select(x => x.Id));
						if (ids.Length != 0)
							value = ids;
						break;
					case InventoryQueryListKind.AccessLabels:
						var labels = AccessLabelChoices.ToDictionary(x => x.Id, x => x.Name);
						// Label ids are translated into label names, and an id not among the
						// current choices makes the parameter invalid.
						if (parameter.LabelIds.Any(id => !labels.ContainsKey(id)))
							return false;
						if (parameter.LabelIds.Count > 0)
							value = parameter.LabelIds.Distinct().Select(id => labels[id]).ToArray();
						break;
				}
				// An empty list is accepted only when the definition allows null. For example, a
				// States parameter with no states chosen and AllowNull false fails.
				return value != null || parameter.AllowNull;
			}
			catch (InvalidOperationException)
			{
				return false;
			}
		}
		[Inject]
		private InventoryQueryCoordinator QueryOperations { get; set; }
		[Inject]
		private InventoryQuerySession QuerySession { get; set; }
		/// <summary>
		/// Server-side selection for the last executed query. It is created lazily on first use and
		/// discarded whenever the query, the parameters or the repository change.
		/// </summary>
		protected InventorySelection CurrentSelection { get; set; }
		/// <summary>
		/// Operation prepared by the coordinator for the current selection and settings, waiting
		/// for confirmation. Any change to the selection or settings sets it back to null.
		/// </summary>
		protected InventoryOperation PendingOperation { get; set; }
		/// <summary>
		/// Latest known state of the running or last operation. The progress callback updates it,
		/// and a reload after completion replaces it.
		/// </summary>
		protected InventoryOperation OperationProgress { get; set; }
		protected string CleanupMessage { get; set; }
		/// <summary>
		/// Set after "select all" so the view knows the selection covers the whole query; a reset
		/// clears it.
		/// </summary>
		protected bool FixedQuerySelection { get; set; }
		/// <summary>
		/// True only while ConfirmOperationAsync is executing. It blocks report export and triggers
		/// the navigation warning.
		/// </summary>
		protected bool BulkRunning { get; set; }
		protected string CurrentRepositoryDisplay => RepositoryContextFactory.CurrentRepository.Name;
		/// <summary>
		/// For example, "3 geselecteerd van 1,250 overeenkomende folders". The numbers use N0
		/// formatting, and the noun follows the result's target type, with "rijen" for any other
		/// type.
		/// </summary>
		protected string SelectionSummary => LastQueryResult == null
			? "0 geselecteerd"
			: $"{SelectedCount:N0} geselecteerd van {LastQueryResult.MatchingCount:N0} overeenkomende {(LastQueryResult.TargetType == InventoryQueryTargetType.DocumentFolder
				? "folders" : LastQueryResult.TargetType == InventoryQueryTargetType.Document ? "documenten" : "rijen")}";
		protected string PendingSummary => PendingOperation == null
			? ""
			: DescribeAction(PendingOperation.Settings);
		/// <summary>
		/// Builds a readable line for a prepared action by looking up collection, process step and
		/// tag names in the loaded lists. Any action not listed falls to the last arm.
		/// </summary>
		protected string DescribeAction(Brateria.Enterprise.Repository.Workflows.InventoryQueryActionSettings a) => a.Action switch
		{
			Brateria.Enterprise.Repository.Workflows.InventoryQueryAction.Collection =>
				"Collectie instellen: " + Collections.FirstOrDefault(x => x.Id == a.CollectionId)?.Name,
			Brateria.Enterprise.Repository.Workflows.InventoryQueryAction.ProcessState =>
				"Processtap/status instellen: " + (a.ProcessStepId.HasValue ? ProcessSteps.FirstOrDefault(x => x.Id == a.ProcessStepId)?.StepName : "Processtap behouden") + " / " + LocalizeDocumentState((DocumentState)a.State),
			Brateria.Enterprise.Repository.Workflows.InventoryQueryAction.RecoverProcessing =>
				"Verwerking herstellen: " + (a.ProcessStepId.HasValue ? ProcessSteps.FirstOrDefault(x => x.Id == a.ProcessStepId)?.StepName : "Processtap behouden") + " / Gereed",
			Brateria.Enterprise.Repository.Workflows.InventoryQueryAction.AddTags =>
				"Tags toevoegen: " + string.Join(", ", CustomTags.Where(x => a.Tags.Contains(x.Id)).Select(x => x.Name)),
			Brateria.Enterprise.Repository.Workflows.InventoryQueryAction.RemoveTags =>
				"Tags verwijderen: " + string.Join(", ", CustomTags.Where(x => a.Tags.Contains(x.Id)).Select(x => x.Name)),
			Brateria.Enterprise.Repository.Workflows.InventoryQueryAction.AddLabel =>
				"Accesslabel instellen: " + a.LabelName,
			Brateria.Enterprise.Repository.Workflows.InventoryQueryAction.RemoveLabel =>
				"Accesslabel verwijderen: " + a.LabelName,
			_ => "Selectie en gekoppelde Inventory-gegevens verwijderen"
		};
		/// <summary>
		/// Any change to action settings discards the prepared operation, because it was built from
		/// the old settings.
		/// </summary>
		protected void ActionSettingsChanged() => PendingOperation = null;
		private void ResetQuerySelection()
		{
			CurrentSelection = null;
			PendingOperation = null;
			FixedQuerySelection = false;
		}
		protected async Task QueryParametersChanged()
		{
			SearchError = null;
			SqlPreview = null;
			InvalidateLabelConfirmation();
			FolderAccessLabels.Clear();
			executedParameters = null;
			// The old selection and connection are captured before the reset, so the coordinator
			// can still be told about the selection on the connection it belongs to.
			var previous = CurrentSelection;
			var connection = executedRepositoryConnection;
			ResetQuerySelection();
			LastQueryResult = null;
			executedQuery = null;
			// A failure here is only logged. Local state is reset either way, so the page never
			// keeps a selection that belonged to an outdated query.
			if (previous != null)
				try
				{
					await QueryOperations.ChangeAsync(
						(await AuthenticationStateTask).User,
						connection,
						previous,
						[],
						false,
						queryCancellation.Token);
				}
				catch (Exception error)
				{
					LogError(error, "Selectie ongeldig maken mislukt");
				}
			// The reset is repeated after the await, in case a selection was created while the
			// call was running.
			ResetQuerySelection();
			LastQueryResult = null;
			executedQuery = null;
		}
		private async Task EnsureQuerySelection()
		{
			RequireQueryRepository();
			// A selection is created only when the result has target ids, so the selection steps
			// do nothing for results without them.
			if (CurrentSelection == null)
				if (LastQueryResult?.HasTargetIds == true)
				{
					CurrentSelection = await QueryOperations.CreateAsync(
						(await AuthenticationStateTask).User,
						executedRepositoryConnection,
						(int)LastQueryResult.TargetType, queryCancellation.Token);
				}
		}
		private void RequireQueryRepository()
		{
			// Every selection and operation step requires an executed query and the same
			// connection string it ran on. Otherwise it fails with a message telling the user to
			// run the query again.
			if (executedQuery == null || executedRepositoryConnection != RepositoryContextFactory.CurrentRepository.ConnectionString)
				throw new InvalidOperationException("De repository of query is gewijzigd. Voer de query opnieuw uit.");
		}
		private async Task RefreshPageSelection()
		{
			if (LastQueryResult == null)
				return;
			// Without a server-side selection the set stays empty, and every row on the page ends
			// up unselected.
			var selected = new HashSet<long>();
			if (CurrentSelection != null)
			{
				// Only the target ids visible on this page are sent. The returned set says which
				// of them are in the selection.
				selected = await QueryOperations.PageAsync(
					(await AuthenticationStateTask).User,
					executedRepositoryConnection,
					CurrentSelection.Id,
					LastQueryResult.Rows.Where(x => x.TargetId.HasValue).Select(x => x.TargetId!.Value),
					queryCancellation.Token);
			}
			foreach (var row in LastQueryResult.Rows)
				row.IsSelected = row.TargetId.HasValue && selected.Contains(row.TargetId.Value);
		}
		protected async Task SelectAllQueryAsync()
		{
			if (QueryBusy || LastQueryResult?.HasTargetIds != true)
				return;
			QueryBusy = true;
			PendingOperation = null;
			try
			{
				await EnsureQuerySelection();
				// The executed query, its columns and parameters are handed over so the
				// coordinator can select every matching target, not just the loaded page.
				CurrentSelection = await QueryOperations.AllAsync(
					(await AuthenticationStateTask).User,
					executedRepositoryConnection,
					CurrentSelection,
					executedQuery,
					LastQueryResult.Columns,
					executedParameters,
					queryCancellation.Token);
				// The matching count is overwritten with the selection size, so the summary
				// reflects what "select all" actually captured.
				LastQueryResult.MatchingCount = CurrentSelection.Count;
				FixedQuerySelection = true;
				await RefreshPageSelection();
			}
			catch (Exception error)
			{
				SendError(error.Message);
			}
			finally
			{
				QueryBusy = false;
			}
		}
		protected async Task ClearQuerySelectionAsync()
		{
			if (QueryBusy)
				return;
			QueryBusy = true;
			try
			{
				// The old selection is told to change, and then a fresh one is created for the
				// same query.
				await QueryParametersSelectionOnly();
				await RefreshPageSelection();
			}
			catch (Exception error)
			{
				SendError(error.Message);
			}
			finally
			{
				QueryBusy = false;
			}
		}
		private async Task QueryParametersSelectionOnly()
		{
			if (CurrentSelection != null)
				await QueryOperations.ChangeAsync(
					(await AuthenticationStateTask).User,
					executedRepositoryConnection,
					CurrentSelection,
					[],
					false,
					queryCancellation.Token);
			ResetQuerySelection();
			// When the result has target ids, this creates a new empty selection, so later page
			// toggles have one to update.
			await EnsureQuerySelection();
		}
		private async Task ChangePageSelection(long[] ids, bool selected)
		{
			if (QueryBusy)
				return;
			QueryBusy = true;
			// Changing the selection makes any prepared operation stale.
			PendingOperation = null;
			try
			{
				await EnsureQuerySelection();
				CurrentSelection = await QueryOperations.ChangeAsync(
					(await AuthenticationStateTask).User,
					executedRepositoryConnection,
					CurrentSelection,
					ids,
					selected,
					queryCancellation.Token);
				await RefreshPageSelection();
			}
			catch (Exception error)
			{
				SendError(error.Message);
			}
			finally
			{
				QueryBusy = false;
			}
		}
		protected async Task PrepareActionAsync(InventoryQueryActionSettings settings)
		{
			// Nothing is prepared for an empty selection. The prepared operation then waits in
			// PendingOperation until ConfirmOperationAsync runs or it is cancelled.
			if (QueryBusy || SelectedCount == 0)
				return;
			QueryBusy = true;
			PendingOperation = null;
			try
			{
				await EnsureQuerySelection();
				PendingOperation = await QueryOperations.PrepareAsync(
					(await AuthenticationStateTask).User,
					executedRepositoryConnection,
					CurrentSelection,
					settings,
					queryCancellation.Token);
			}
			catch (Exception error)
			{
				SendError(error.Message);
			}
			finally
			{
				QueryBusy = false;
			}
		}
		protected async Task PrepareLabelAsync(bool remove)
		{
			if (!CanExecuteAccessLabelAction)
				return;
			try
			{
				// The coordinator first turns the chosen label into action settings for the label
				// inventory. Those settings then go through the normal prepare path, which has its
				// own busy and selection checks.
				await PrepareActionAsync(await QueryOperations.LabelActionAsync(
					(await AuthenticationStateTask).User,
					labelInventoryId,
					SelectedAccessLabelId!.Value,
					remove,
					queryCancellation.Token));
			}
			catch (Exception error)
			{
				SendError(error.Message);
			}
		}
		/// <summary>
		/// Recovery is offered only when the chosen target state is Ready; with any other state the
		/// task completes without doing anything.
		/// </summary>
		protected Task RecoverProcessingAsync() => SelectedState != DocumentState.Ready
			? Task.CompletedTask
			: PrepareActionAsync(new(InventoryQueryAction.RecoverProcessing,
				null, SelectedProcessStepId));
		protected Task PrepareDeleteAsync() => PrepareActionAsync(new(InventoryQueryAction.Delete));
		protected void CancelOperation() => PendingOperation = null;
		protected void StopOperation() => QuerySession.Stop();
		private async Task RestoreOperationAsync()
		{
			OperationProgress = null;
			CleanupMessage = null;
			// The connection is recorded, so a later report export reads from the repository this
			// operation belongs to.
			operationConnection = RepositoryContextFactory.CurrentRepository.ConnectionString;
			try
			{
				OperationProgress = await QueryOperations.LatestAsync(
					(await AuthenticationStateTask).User,
					operationConnection,
					queryCancellation.Token);
			}
			catch (Exception error)
			{
				// A failure is only logged; the page then opens without showing a previous
				// operation.
				LogError(error, "Vorige Inventory-uitvoering laden mislukt");
			}
		}
		/// <summary>
		/// Connection of the operation currently shown in OperationProgress, used by
		/// ExportOperationReportAsync.
		/// </summary>
		private string operationConnection;
		protected async Task ConfirmOperationAsync()
		{
			if (QueryBusy || PendingOperation == null)
				return;
			var operation = PendingOperation;
			// Taken out of PendingOperation before any await, so a second confirm does nothing.
			PendingOperation = null;
			QueryBusy = true;
			BulkRunning = true;
			OperationProgress = operation;
			CleanupMessage = null;
			// The executed connection is snapshotted, so the reload, the cleanup and the
			// repository check below all use the operation's connection even if the user switches
			// repository meanwhile.
			var connection = executedRepositoryConnection;
			operationConnection = connection;
			try
			{
				try
				{
					RequireQueryRepository();
					OperationProgress = await QueryOperations.ExecuteAsync(
						(await AuthenticationStateTask).User,
						connection,
						operation.Id,
						progress =>
						{
							OperationProgress = progress;
							// The callback may run while work is in progress, so the re-render is
							// posted through InvokeAsync, and skipped once the component is
							// disposed.
							if (!isDisposed)
								_ = InvokeAsync(StateHasChanged);
						},
						QuerySession.Begin(queryCancellation.Token));
				}
				catch (Exception error)
				{
					SendError(error.Message);
				}
			}
			finally
			{
				BulkRunning = false;
				try
				{
					// The final state is read with no cancellation, so the result is loaded even
					// after a stop or cancel.
					OperationProgress = await QueryOperations.ReadAsync(
						(await AuthenticationStateTask).User,
						connection,
						operation.Id,
						CancellationToken.None);
				}
				catch (Exception error)
				{
					LogError(error, "Uitvoeringsstatus herladen mislukt");
				}
				// Deletes are followed by a file cleanup limited to 20 seconds. A timeout or
				// failure is reported as a retry message instead of an error.
				if (operation.Settings.Action == InventoryQueryAction.Delete)
				{
					try
					{
						using var cleanupCancellation = new CancellationTokenSource(TimeSpan.FromSeconds(20));
						var cleanup = await QueryOperations.CleanupAsync(
							connection,
							operation.Id,
							cleanupCancellation.Token);
						CleanupMessage = $"Bestandsregistraties: {cleanup.Removed:N0} opgeruimd, {cleanup.Retained:N0} behouden, {cleanup.Failed:N0} opnieuw te proberen. Bronbestanden blijven behouden.";
					}
					catch (Exception error)
					{
						CleanupMessage = $"Bestandsopruiming wordt opnieuw geprobeerd: {error.Message}";
					}
				}
				QueryBusy = false;
				// The query is re-run only if the component is alive, the repository is unchanged
				// and the operation reached Completed or Failed, so the rows reflect what was
				// changed.
				if (!isDisposed && connection == RepositoryContextFactory.CurrentRepository.ConnectionString &&
					OperationProgress?.State is InventoryOperationState.Completed or InventoryOperationState.Failed)
				{
					try
					{
						await ExecuteQueryAsync();
					}
					catch (Exception error)
					{
						LogError(error, "Query na verwerking herladen mislukt");
					}
				}
				if (!isDisposed)
					await InvokeAsync(StateHasChanged);
			}
		}
		protected async Task ExportOperationReportAsync()
		{
			// Nothing to export without an operation, and not while one is still running.
			if (OperationProgress == null || BulkRunning)
				return;
			try
			{
				var user = (await AuthenticationStateTask).User;
				var sql = await QueryOperations.ReportQueryAsync(
					user, operationConnection, OperationProgress.Id, queryCancellation.Token);
				// The report SQL has no parameters, so the ticket gets an empty parameter list.
				var ticket = ExportTickets.Create(user, operationConnection, sql, Array.Empty<InventoryQueryParameterValue>());
				await JSRuntime.InvokeVoidAsync("downloadInventoryQuery", Navigation.ToAbsoluteUri("inventory/export/" + ticket).ToString());
			}
			catch (Exception error)
			{
				SendError(error.Message);
			}
		}
		protected async Task BeforeQueryNavigation(LocationChangingContext context)
		{
			// Navigation is guarded only while a bulk operation runs. Confirming stops the
			// session; cancelling keeps the user on the page.
			if (!BulkRunning)
				return;
			var confirmed = await JSRuntime.InvokeAsync<bool>(
				"confirm",
				"De verwerking is nog bezig. Stoppen en dit scherm verlaten? Afgeronde batches blijven opgeslagen.");
			if (!confirmed)
				context.PreventNavigation();
			else
				QuerySession.Stop();
		}
		/// <summary>
		/// Requires at least one row with a target id, because All would be true on an empty set.
		/// </summary>
		protected bool AllRowsSelected => LastQueryResult?.HasTargetIds == true &&
			LastQueryResult.Rows.Where(row => row.TargetId.HasValue).Any() &&
			LastQueryResult.Rows.Where(row => row.TargetId.HasValue).All(row => row.IsSelected);
		protected InventoryQueryResult LastQueryResult { get; set; }
		protected long? SelectedSavedQueryId { get; set; }
		protected long? SelectedCollectionId { get; set; }
		protected long? SelectedProcessStepId { get; set; }
		protected List<InventoryCollectionItem> Collections { get; set; } = [];
		protected List<InventoryProcessStepDefinitionItem> ProcessSteps { get; set; } = [];
		protected List<InventorySavedQueryItem> SavedQueries { get; set; } = [];
		protected List<InventoryCustomTagItem> CustomTags { get; set; } = [];
		protected List<InventoryDocumentStateItem> DocumentStates { get; private set; } = [];
		protected List<InventoryQueryParameterInput> QueryParameters { get; private set; } = [];
		/// <summary>
		/// Replaced each time filters or the saved query change. Running work captures the instance
		/// it started with and compares it afterwards.
		/// </summary>
		private CancellationTokenSource queryCancellation = new();
		protected DocumentState SelectedState { get; set; } = DocumentState.Ready;
		protected List<long> SelectedCustomTagIds { get; set; } = [];
		/// <summary>
		/// Counts the whole server-side selection, not only rows on the visible page.
		/// </summary>
		protected long SelectedCount => CurrentSelection?.Count ?? 0;
		protected TelerikContextMenu<InventoryQueryContextMenuItem> QueryContextMenu { get; set; }
		protected List<InventoryQueryContextMenuItem> QueryContextMenuItems { get; private set; } = [];
		protected InventoryQueryRow LastClickedRow { get; set; }
		protected IReadOnlyList<InventoryDocumentHistoryItem> DocumentHistoryItems { get; set; }
		protected long? HistoryDocumentId { get; set; }
		protected InventorySavedQueryItem SelectedSavedQuery =>
			SavedQueries.FirstOrDefault(query => query.Id == SelectedSavedQueryId);
		/// <summary>
		/// Filter mode needs only ready reference data. Saved-query mode also needs parsed
		/// parameter definitions, no parameter flagged as an invalid number, and a selected saved
		/// query.
		/// </summary>
		protected bool CanExecuteQuery =>
			ReferenceDataReady &&
			!QueryBusy &&
			(QueryMode == InventoryQueryMode.Filters ||
				(ParameterDefinitionError == null &&
					QueryParameters.All(parameter => !parameter.InvalidNumber) &&
					SelectedSavedQuery != null));
		protected bool CanExecuteDocumentActions => !QueryBusy && LastQueryResult?.TargetType == InventoryQueryTargetType.Document && SelectedCount > 0;
		protected bool CanExecuteTagActions => !QueryBusy &&
			LastQueryResult?.HasTargetIds == true && SelectedCount > 0 && SelectedCustomTagIds.Count > 0;
		/// <summary>
		/// Removing tags needs only CanExecuteTagActions, but adding them also requires every
		/// chosen tag to exist and be active.
		/// </summary>
		protected bool CanAddTags => CanExecuteTagActions && SelectedCustomTagIds.All(id => CustomTags.Any(tag => tag.Id == id && tag.IsActive));
		protected bool CanExport => !QueryBusy && LastQueryResult?.HasTargetIds == true && SelectedCount > 0;
		protected override async Task OnAfterRenderAsync(bool firstRender)
		{
			// Setup runs once, after the first render, so that render shows empty lists with
			// ReferenceDataReady false.
			if (!firstRender)
				return;
			MainLayout?.AddPage(this);
			var identity = (await AuthenticationStateTask).User;
			using var serviceScope = ScopeFactory.CreateScope();
			var security = serviceScope.ServiceProvider.GetRequiredService<SecurityService>();
			var claims = await security.LoadClaims(identity);
			// Module view is required, otherwise the page throws. Label management further
			// requires global admin.
			CanManageAccessLabels = claims.HasGlobalAdmin();
			if (!claims.HasModuleView(Modules.Inventory))
				throw new UnauthorizedAccessException();
			InitializeDocumentStates();
			InitializeContextMenu();
			await LoadReferenceDataAsync();
			await RestoreOperationAsync();
			StateHasChanged();
		}
		protected async Task ExecuteQueryAsync()
		{
			if (QueryBusy || !CanExecuteQuery)
				return;
			QueryBusy = true;
			// Any previous result and selection are dropped before the new run starts.
			await QueryParametersChanged();
			InvalidateLabelConfirmation();
			try
			{
				SearchError = null;
				var search = BuildSearchCommand();
				// A null command means a parameter was invalid and already reported.
				if (search == null)
					return;
				var parameterValues = search.Parameters;
				SpinnerService.Show(Localize["RunQuery"]);
				QueryBusy = true;
				var cancellation = queryCancellation;
				var queryConnection = RepositoryContextFactory.CurrentRepository.ConnectionString;
				var result = await InventoryService.ExecuteSelectQueryPageAsync(
					search.Sql,
					0,
					100,
					parameterValues,
					cancellation.Token);
				// If the filters or the saved query changed while this run was awaiting, the
				// cancellation source was replaced and this result is dropped.
				if (!ReferenceEquals(cancellation, queryCancellation))
					return;
				LastQueryResult = result;
				// Snapshot of the run; paging, selection, operations and exports all reuse it.
				executedQuery = search.Sql;
				executedRepositoryConnection = queryConnection;
				executedParameters = parameterValues;
				// Folder labels are refreshed before the page selection, so both refer to this
				// result.
				await RefreshFolderAccessLabelsAsync();
				await RefreshPageSelection();
				if (LastQueryResult.Rows.Count == 0)
				{
					SendMessage("QueryNoResults");
				}
				else if (!LastQueryResult.HasTargetIds)
				{
					SendError("QueryBulkDisabled");
				}
				else
				{
					SendMessage("QueryExecuted");
				}
			}
			catch (OperationCanceledException)
			{
			}
			catch (Npgsql.PostgresException error) when (error.SqlState == "2201B")
			{
				SearchError = "De reguliere expressie is ongeldig. Controleer het patroon voor het volledige pad.";
				SendError(SearchError);
			}
			catch (Exception error)
			{
				LogError(error, "Error executing inventory query");
				SearchError = error.Message;
				SendError(error.Message);
			}
			finally
			{
				QueryBusy = false;
				SpinnerService?.Hide();
				StateHasChanged();
			}
		}
		protected async Task AssignCollectionAsync() => await PrepareActionAsync(new(InventoryQueryAction.Collection, SelectedCollectionId));
		protected async Task UpdateProcessStepStateAsync() => await PrepareActionAsync(new(InventoryQueryAction.ProcessState, null, SelectedProcessStepId, (int)SelectedState));
		private const string ShowDocumentHistoryCommand = "SHOW_DOCUMENT_HISTORY";
		private const string UpdatedFromInventoryPortalQueryText = "Updated from Inventory portal query";
		/// <summary>
		/// Query text, connection and parameters of the last successful run. They are null until a
		/// query has run, and reset when the parameters change.
		/// </summary>
		private string executedQuery;
		private string executedRepositoryConnection;
		private IReadOnlyCollection<InventoryQueryParameterValue> executedParameters;

		protected async Task ExportAllCsvAsync()
		{
			if (QueryBusy || executedQuery == null)
				return;
			try
			{
				var identity = (await AuthenticationStateTask).User;
				using var serviceScope = ScopeFactory.CreateScope();
				var access = serviceScope.ServiceProvider.GetRequiredService<IInventoryExportAccess>();
				// The export permission is checked here as well as through the page's module
				// check; without it the user gets an error.
				if (!await access.CanViewAsync(identity))
					throw new UnauthorizedAccessException();
				// The ticket stores the user, the connection, the SQL and the parameters. The
				// browser then downloads from the ticket URL through a JS helper.
				var ticket = ExportTickets.Create(identity, executedRepositoryConnection, executedQuery, executedParameters).ToString();
				await JSRuntime.InvokeVoidAsync("downloadInventoryQuery",
					Navigation.ToAbsoluteUri("inventory/export/" + ticket).ToString());
			}
			catch (Exception error)
			{
				SendError(error.Message);
			}
		}
		protected async Task ExportCsvAsync()
		{
			if (!CanExport)
				return;
			QueryBusy = true;
			try
			{
				RequireQueryRepository();
				var identity = (await AuthenticationStateTask).User;
				// The selection is copied first, and the export SQL is then limited to that copy's
				// id, so later selection changes do not affect the download.
				var copy = await QueryOperations.CopyAsync(
					identity,
					executedRepositoryConnection,
					CurrentSelection,
					queryCancellation.Token);
				var sql = InventoryQuerySqlHelper.PrepareSelectionExport(executedQuery, LastQueryResult.Columns, copy.Id);
				var ticket = ExportTickets.Create(identity, executedRepositoryConnection, sql, executedParameters).ToString();
				await JSRuntime.InvokeVoidAsync("downloadInventoryQuery",
					Navigation.ToAbsoluteUri("inventory/export/" + ticket).ToString());
			}
			catch (Exception error)
			{
				SendError(error.Message);
			}
			finally
			{
				QueryBusy = false;
			}
		}

		protected async Task ChangeQueryPageAsync(int direction)
		{
			if (QueryBusy || LastQueryResult == null || executedQuery == null)
				return;
			// Pages are zero-based. Going back from page 0 gives -1 and stops, and going forward
			// stops when the result reports no more rows.
			var nextPage = LastQueryResult.Page + direction;
			if (nextPage < 0 || (direction > 0 && !LastQueryResult.HasMore))
				return;
			QueryBusy = true;
			InvalidateLabelConfirmation();
			try
			{
				var cancellation = queryCancellation;
				var result = await InventoryService.ExecuteSelectQueryPageAsync(
					executedQuery,
					nextPage,
					100,
					executedParameters,
					cancellation.Token);
				// As in ExecuteQueryAsync, a page that arrives after the filters changed is
				// dropped.
				if (!ReferenceEquals(cancellation, queryCancellation))
					return;
				LastQueryResult = result;
				LastClickedRow = null;
				await RefreshFolderAccessLabelsAsync();
				await RefreshPageSelection();
			}
			catch (OperationCanceledException)
			{
			}
			catch (Exception error)
			{
				SendError(error.Message);
			}
			finally
			{
				QueryBusy = false;
				StateHasChanged();
			}
		}
		protected async Task OnResultContextMenu(GridRowClickEventArgs args)
		{
			if (args.Item is not InventoryQueryRow row)
				return;
			LastClickedRow = row;
			// The history command needs a document id, so every menu item is disabled for rows
			// without one.
			foreach (var item in QueryContextMenuItems)
				item.Disabled = !row.DocumentId.HasValue;
			if (args.EventArgs is MouseEventArgs eventArgs && QueryContextMenu != null)
				await QueryContextMenu.ShowAsync(eventArgs.ClientX, eventArgs.ClientY);
		}
		protected async Task ContextMenuClickHandler(InventoryQueryContextMenuItem item)
		{
			if (item.Disabled)
				return;
			if (item.CommandName == ShowDocumentHistoryCommand)
				await ShowDocumentHistoryAsync();
		}
		protected async Task ShowDocumentHistoryAsync()
		{
			// Only rows with a document id have history; otherwise an error is shown.
			if (LastClickedRow?.DocumentId == null)
			{
				SendError("QueryNoDocumentIds");
				return;
			}
			try
			{
				HistoryDocumentId = LastClickedRow.DocumentId.Value;
				SpinnerService.Show(Localize["ShowDocumentHistory"]);
				DocumentHistoryItems = await InventoryService.GetDocumentHistoryAsync(HistoryDocumentId.Value);
				if (DocumentHistoryItems.Count == 0)
					SendMessage("DocumentHistoryNoResults");
			}
			catch (Exception error)
			{
				LogError(error, "Error loading inventory document history");
				SendError(error.Message);
			}
			finally
			{
				SpinnerService?.Hide();
				StateHasChanged();
			}
		}
		protected async Task OnSavedQueryChanged(long? savedQueryId)
		{
			SearchError = null;
			InvalidateLabelConfirmation();
			FolderAccessLabels.Clear();
			// The source is replaced before the old selection is released, so any running query is
			// dropped and the release uses a live token.
			queryCancellation.Cancel();
			queryCancellation.Dispose();
			queryCancellation = new();
			await QueryParametersChanged();
			SelectedSavedQueryId = savedQueryId;
			LastQueryResult = null;
			// Clearing first means no values carry over from the previous saved query;
			// UpdateQueryParameters then builds fresh inputs.
			QueryParameters.Clear();
			UpdateQueryParameters();
			StateHasChanged();
		}
		protected void CloseDocumentHistory()
		{
			DocumentHistoryItems = null;
			HistoryDocumentId = null;
			StateHasChanged();
		}
		/// <summary>
		/// The key and the stored English text both map to the same localized note; other notes
		/// pass through unchanged.
		/// </summary>
		protected string LocalizeHistoryNote(string note) => note switch
		{
			"UpdatedFromInventoryPortalQuery" => Localize["UpdatedFromInventoryPortalQuery"],
			UpdatedFromInventoryPortalQueryText => Localize["UpdatedFromInventoryPortalQuery"],
			_ => note
		};
		/// <summary>
		/// Unknown states fall back to the enum name, and a null state gives an empty string.
		/// </summary>
		protected string LocalizeDocumentState(DocumentState? state) => state switch
		{
			DocumentState.Ready => Localize["Ready"],
			DocumentState.Processing => Localize["Processing"],
			DocumentState.Completed => Localize["Completed"],
			DocumentState.Error => Localize["Error"],
			_ => state?.ToString() ?? string.Empty
		};
		protected async Task ToggleRow(InventoryQueryRow row, bool isSelected)
		{
			// Rows without a target id cannot be selected, so toggling them does nothing.
			if (row.TargetId.HasValue)
				await ChangePageSelection(new[] { row.TargetId.Value }, isSelected);
		}
		protected async Task ToggleAllRows(bool isSelected)
		{
			if (LastQueryResult != null)
				await ChangePageSelection(LastQueryResult.Rows.Where(x => x.TargetId.HasValue).Select(x => x.TargetId!.Value).Distinct().ToArray(), isSelected);
		}
		private void InitializeContextMenu()
		{
			QueryContextMenuItems =
			[
				new InventoryQueryContextMenuItem
				{
					Text = Localize["ShowDocumentHistory"],
					Icon = "information",
					CommandName = ShowDocumentHistoryCommand
				}
			];
		}
		private void InitializeDocumentStates()
		{
			DocumentStates =
			[
				new InventoryDocumentStateItem { Value = DocumentState.Ready, Text = Localize["Ready"] },
				new InventoryDocumentStateItem { Value = DocumentState.Processing, Text = Localize["Processing"] },
				new InventoryDocumentStateItem { Value = DocumentState.Completed, Text = Localize["Completed"] },
				new InventoryDocumentStateItem { Value = DocumentState.Error, Text = Localize["Error"] },
			];
		}
		private async Task LoadReferenceDataAsync()
		{
			Collections = (await InventoryService.GetCollectionsAsync()).ToList();
			ProcessSteps = (await InventoryService.GetProcessStepsAsync()).ToList();
			SavedQueries = (await InventoryService.GetSavedQueriesAsync()).ToList();
			CustomTags = (await InventoryService.GetCustomTagsAsync()).ToList();
			await LoadAccessLabelOptionsAsync();
			// If the selected saved query no longer exists, the first available one is chosen, or
			// none when the list is empty.
			if (SelectedSavedQueryId.HasValue && SavedQueries.All(query => query.Id != SelectedSavedQueryId.Value))
				SelectedSavedQueryId = SavedQueries.FirstOrDefault()?.Id;
			UpdateQueryParameters();
			ReferenceDataReady = true;
		}
		private void UpdateQueryParameters()
		{
			ParameterDefinitionError = null;
			IReadOnlyList<InventoryQueryParameterDefinition> definitions;
			try
			{
				// A malformed query text makes this throw. The error is then stored in
				// ParameterDefinitionError, which blocks execution.
				definitions = InventoryQuerySqlHelper.GetParameterDefinitions(SelectedSavedQuery?.QueryText);
			}
			catch (InvalidOperationException error)
			{
				ParameterDefinitionError = error.Message;
				QueryParameters.Clear();
				return;
			}
			// Existing inputs are reused by name, ignoring case, so values the user already
			// entered survive a reload of the same query.
			var existing = QueryParameters.ToDictionary(parameter => parameter.Name, StringComparer.OrdinalIgnoreCase);
			var parameters = new List<InventoryQueryParameterInput>();
			foreach (var definition in definitions)
			{
				var parameterName = definition.Name;
				var kind = GetQueryParameterKind(parameterName);
				var isNewParameter = false;
				if (!existing.TryGetValue(parameterName, out var parameter))
				{
					parameter = new InventoryQueryParameterInput { Name = parameterName };
					isNewParameter = true;
				}
				parameter.Kind = kind;
				parameter.ListKind = definition.ListKind;
				// List parameters get a fixed label; other parameters get one from their kind or
				// their split name.
				parameter.Label = definition.ListKind switch
				{
					InventoryQueryListKind.States => "Status",
					InventoryQueryListKind.ProcessStepIds
					or InventoryQueryListKind.ProcessStepNames => "Processtap",
					InventoryQueryListKind.CollectionIds => "Collectie",
					InventoryQueryListKind.TagIds => "Tags",
					InventoryQueryListKind.AccessLabels => "Accesslabel",
					_ => GetQueryParameterLabel(parameterName, kind)
				};
				parameter.AllowNull = definition.AllowNull;
				// A new nullable state parameter starts empty. A required state with no value is
				// set to Ready, so it always has a valid value.
				if (parameter.Kind == InventoryQueryParameterKind.State && parameter.AllowNull && isNewParameter)
					parameter.StateValue = null;
				else if (parameter.Kind == InventoryQueryParameterKind.State && parameter.StateValue == null && !parameter.AllowNull)
					parameter.StateValue = DocumentState.Ready;
				parameters.Add(parameter);
			}
			// The list is replaced, which drops inputs for parameters the query no longer defines.
			QueryParameters = parameters;
		}
		private IReadOnlyCollection<InventoryQueryParameterValue> TryBuildQueryParameterValues()
		{
			// A query without parameters gives an empty collection, not null, so the command is
			// still built.
			if (QueryParameters.Count == 0)
				return [];
			var values = new List<InventoryQueryParameterValue>();
			foreach (var parameter in QueryParameters)
			{
				// The first invalid parameter stops the build. Its error was already sent, and
				// null tells the caller not to run.
				if (!TryGetQueryParameterValue(parameter, out var value))
					return null;
				values.Add(new InventoryQueryParameterValue { Name = parameter.Name, Value = value, DbType = GetQueryParameterDbType(parameter) });
			}
			return values;
		}
		private bool TryGetQueryParameterValue(InventoryQueryParameterInput parameter, out object value)
		{
			value = null;
			if (parameter.ListKind != InventoryQueryListKind.None)
			{
				if (TryGetListParameterValue(parameter, out value))
					return true;
				// A list parameter that fails validation reports its label, for example "Selecteer
				// een geldige waarde voor Tags.".
				SearchError = $"Selecteer een geldige waarde voor {parameter.Label}.";
				SendError(SearchError);
				return false;
			}
			switch (parameter.Kind)
			{
				case InventoryQueryParameterKind.State:
					if (parameter.StateValue.HasValue)
					{
						value = (int)parameter.StateValue.Value;
						return true;
					}
					// A state left empty is accepted as null only when the parameter allows null.
					if (parameter.AllowNull)
						return true;
					break;
				case InventoryQueryParameterKind.ProcessStepId:
					if (!parameter.ProcessStepIdValue.HasValue)
						return parameter.AllowNull;
					value = parameter.ProcessStepIdValue.Value;
					return true;
				case InventoryQueryParameterKind.ProcessStepName:
					if (!parameter.ProcessStepIdValue.HasValue)
						return parameter.AllowNull;
					// The chosen step id is translated into its name. If the id is no longer
					// loaded, the switch breaks and the parameter is reported as required.
					var step = ProcessSteps.FirstOrDefault(step => step.Id == parameter.ProcessStepIdValue.Value);
					if (step != null)
					{
						value = step.StepName;
						return true;
					}
					break;
				case InventoryQueryParameterKind.Number:
					// Parsed as an invariant integer: "42" gives 42L, while "4.2" or "12a" fail.
					// Blank input is accepted as null only when the parameter allows null.
					if (long.TryParse(parameter.TextValue, System.Globalization.NumberStyles.Integer,
							System.Globalization.CultureInfo.InvariantCulture, out var number))
					{
						value = number;
						return true;
					}
					if (string.IsNullOrWhiteSpace(parameter.TextValue) && parameter.AllowNull)
						return true;
					break;
				default:
					if (!string.IsNullOrWhiteSpace(parameter.TextValue))
					{
						// Text is trimmed, and whitespace-only input counts as empty.
						value = parameter.TextValue.Trim();
						return true;
					}
					if (parameter.AllowNull)
						return true;
					break;
			}
			SendError("QueryParameterRequired", new[] { parameter.Label });
			return false;
		}
		private static NpgsqlTypes.NpgsqlDbType GetQueryParameterDbType(InventoryQueryParameterInput parameter)
		{
			// List parameters take their array type from the helper; scalar types follow the
			// parameter kind.
			if (parameter.ListKind != InventoryQueryListKind.None)
				return InventoryQuerySqlHelper.ListDbType(parameter.ListKind);
			return parameter.Kind switch
			{
				InventoryQueryParameterKind.State => NpgsqlTypes.NpgsqlDbType.Integer,
				InventoryQueryParameterKind.ProcessStepId => NpgsqlTypes.NpgsqlDbType.Bigint,
				InventoryQueryParameterKind.ProcessStepName => NpgsqlTypes.NpgsqlDbType.Text,
				InventoryQueryParameterKind.Number => NpgsqlTypes.NpgsqlDbType.Bigint,
				_ => NpgsqlTypes.NpgsqlDbType.Text,
			};
		}
		private static InventoryQueryParameterKind GetQueryParameterKind(string parameterName)
		{
			// Names are matched ignoring case, so "state" and "DOCUMENTSTATE" are state
			// parameters. The specific step names are checked before the generic "Id" suffix, so
			// "StepId" becomes ProcessStepId, not Number.
			if (parameterName.Equals("State", StringComparison.OrdinalIgnoreCase) ||
				parameterName.Equals("DocumentState", StringComparison.OrdinalIgnoreCase) ||
				parameterName.Equals("ProcessState", StringComparison.OrdinalIgnoreCase))
				return InventoryQueryParameterKind.State;
			if (parameterName.Equals("ProcessStepId", StringComparison.OrdinalIgnoreCase) ||
				parameterName.Equals("StepId", StringComparison.OrdinalIgnoreCase))
				return InventoryQueryParameterKind.ProcessStepId;
			if (parameterName.Equals("ProcessStep", StringComparison.OrdinalIgnoreCase) ||
				parameterName.Equals("ProcessStepName", StringComparison.OrdinalIgnoreCase) ||
				parameterName.Equals("StepName", StringComparison.OrdinalIgnoreCase))
				return InventoryQueryParameterKind.ProcessStepName;
			// Any other name ending in "Id" is treated as a whole number, for example "FolderId";
			// everything else, such as "Name", is text.
			if (parameterName.EndsWith("Id", StringComparison.OrdinalIgnoreCase))
				return InventoryQueryParameterKind.Number;
			return InventoryQueryParameterKind.Text;
		}
		private string GetQueryParameterLabel(string parameterName, InventoryQueryParameterKind kind) =>
			kind switch
			{
				InventoryQueryParameterKind.State => Localize["State"],
				InventoryQueryParameterKind.ProcessStepId => Localize["ProcessStep"],
				InventoryQueryParameterKind.ProcessStepName => Localize["ProcessStep"],
				_ => SplitParameterName(parameterName)
			};
		private static string SplitParameterName(string parameterName)
		{
			// Inserts a space between a lowercase letter or digit and the capital after it, then
			// turns underscores into spaces. "DocumentFolderId" becomes "Document Folder Id", and
			// "created_at" becomes "created at".
			var value = System.Text.RegularExpressions.Regex.Replace(parameterName, "([a-z0-9])([A-Z])", "$1 $2");
			return value.Replace('_', ' ');
		}
		private IReadOnlyCollection<long> GetSelectedDocumentIds()
		{
			if (LastQueryResult == null)
				return [];
			return LastQueryResult.Rows
				.Where(row => row.IsSelected && row.DocumentId.HasValue)
				.Select(row => row.DocumentId!.Value)
				.Distinct()
				.ToList();
		}
		protected async Task MutateCustomTagsAsync(bool remove)
		{
			var action = remove ? InventoryQueryAction.RemoveTags : InventoryQueryAction.AddTags;
			// The ids are copied into an array, so later edits to the chosen tags do not change
			// the settings being prepared.
			var tagIds = SelectedCustomTagIds.ToArray();
			await PrepareActionAsync(new(action, null, null, 1, tagIds));
		}
		private static string EscapeCsv(string value)
		{
			if (string.IsNullOrEmpty(value))
				return string.Empty;
			if (value.Contains('"') || value.Contains(',') || value.Contains('\n') || value.Contains('\r'))
				return "\"" + value.Replace("\"", "\"\"") + "\"";
			return value;
		}
		protected override void Dispose(bool disposing)
		{
			// Guards against a second dispose, since the cancellation source has already been
			// disposed then.
			if (isDisposed)
				return;
			base.Dispose(disposing);
			if (disposing)
			{
				// Any running bulk session is stopped and the current token cancelled, so
				// background work stops once the page is gone.
				QuerySession?.Stop();
				queryCancellation.Cancel();
				queryCancellation.Dispose();
				SpinnerService?.Hide();
				SpinnerService = null;
				JSRuntime = null;
				QueryContextMenuItems?.Clear();
				QueryContextMenuItems = null;
				LastClickedRow = null;
				DocumentHistoryItems = null;
			}
			isDisposed = true;
		}
	}
}
