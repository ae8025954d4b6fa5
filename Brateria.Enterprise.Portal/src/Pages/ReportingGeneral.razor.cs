/*
 * Code-behind for the reporting search page. The first render checks the Reporting view right and
 * builds a ReportingGeneralViewModel whose callbacks re-render, message and log through this
 * component. The search grid pulls pages of ExternalProcessInfo from the view model, and a new
 * search resets paging and selection and makes the grid read again. Any exception during setup is
 * swallowed, which leaves ViewModel null, so reads and searches then do nothing.
 */
using System.Linq.Dynamic.Core;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Structures.DbContexts;
using Microsoft.Extensions.Localization;
using Brateria.Enterprise.Portal.Data;
using Brateria.Enterprise.Portal.Services;
using static Brateria.Enterprise.Common.Global;
using Telerik.Blazor.Components;
using Brateria.Enterprise.Portal.Resources;
using Brateria.Enterprise.Portal.Data.Reporting;

namespace Brateria.Enterprise.Portal.Pages
{
	public class ReportingGeneralModel : CompBase<ReportingGeneral>
	{
    [Inject] private IDbContextFactory<SqlDbContext> DbContextFactory { get; set; } = default!;
    [Inject] private IServiceScopeFactory ScopeFactory { get; set; } = default!;
    [Inject] private ModalService ModalService { get; set; } = default!;
    [Inject] private IJSRuntime JSRuntime { get; set; } = default!;
    [Inject] private SpinnerService SpinnerService { get; set; } = default!;
    [Inject] IStringLocalizer<ReportingGeneral> L { get; set; } = default!;
    [CascadingParameter] Task<AuthenticationState>? AuthenticationStateTask { get; set; } = default!;
    private ClaimsGroup? ClaimsGroup { get; set; }

    protected internal ReportingGeneralViewModel? ViewModel { get; set; } = null;

    protected TelerikGrid<ExternalProcessInfo>? SearchGridRef { get; set; } = default;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
			try
			{
				if(!firstRender)
					return;

				var authstate = await AuthenticationStateTask!;
				var user = authstate.User;
				using (var scope = ScopeFactory.CreateScope())
				{
					var svcsecurity    = scope.ServiceProvider.GetService<SecurityService>();
					var claimsgrp      = await svcsecurity!.LoadClaims(user);
					// Only the Reporting view right is checked, so a global admin without it also
					// throws into the empty catch below.
					if(!claimsgrp.HasModuleView(Modules.Reporting))
						throw new System.UnauthorizedAccessException();

					// The view model reaches this page only through these delegates, which forward
					// to the component's own methods.
					ViewModel = new ReportingGeneralViewModel(claimsgrp, this.ModalService, ScopeFactory)
					{
						StateHasChanged    = () => { StateHasChanged(); },
						SendMessageAction  = (string title, string message, string[] parameters) => { SendMessage(message, parameters, title); },
						SendErrorAction    = (string title, string message, string[] parameters) => { SendError(message, parameters, title); },
						LogInfo            = (string message, string[] parameters) => { LogInfo(message, parameters); },
						LogError           = (string message, string[] parameters, Exception exception) => { LogError(exception, message, parameters); },
						LogDebug           = (string message, string[] parameters) => { LogDebug(message, parameters); },
						Localize           = Localize
					};

					StateHasChanged();
				}
			}
			catch(System.Exception)
			{
			}
    }

    protected async Task ReadSearchItems(GridReadEventArgs args)
    {
      if (ViewModel == null) return;
      // The grid's requested page and page size are passed through. Total drives the pager's
      // record count and Data the rows shown.
      var grid  = await this.ViewModel.SearchProcesses(args.Request.Page, args.Request.PageSize);

      args.Total  = grid.TotalRecords;
      args.Data   = (IEnumerable<ExternalProcessInfo>)grid.Items;
    }

    protected bool InvalidProcessId { get; set; } = false;

    protected async Task SearchProcesses()
    {
      // A flagged process id, a missing view model or a grid not yet captured stops the search.
      if (InvalidProcessId || ViewModel == null || SearchGridRef == null) return;

      // Paging goes back to 1 and the selection is cleared before Rebind, so the grid requests the
      // new search from its first page with nothing selected.
      SearchCurrentPage              = 1;
      ViewModel.SelectedSearchResults = Enumerable.Empty<ExternalProcessInfo>();
      SearchGridRef.Rebind();
      await InvokeAsync(StateHasChanged);
    }

    protected async Task SearchKeyDown(KeyboardEventArgs e)
    {
      if (e.Key == "Enter")
      {
        await SearchProcesses();
      }
    }
  
    /// <summary>
    /// The page size choices for the grid. SearchPageSize starts at 15, the first choice.
    /// </summary>
    protected List<int?> PageSizes { get; set; } = new() { 15, 30, 50 };
    protected int SearchPageSize { get; set; } = 15;
    protected int SearchCurrentPage { get; set; } = 1;

    protected override void Dispose(bool disposing)
    {
      if (isDisposed) return;

      base.Dispose(disposing);

      if (!disposing) return;

      // References are cleared and the grid is disposed only on a disposing call, and isDisposed
      // keeps this from running twice.
      JSRuntime = null!;
      DbContextFactory = null!;
      ScopeFactory = null!;
      ModalService = null!;
      SearchGridRef?.Dispose();
      SearchGridRef = null;
      isDisposed = true;
    }

	}
}
