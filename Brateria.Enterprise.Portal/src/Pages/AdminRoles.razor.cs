/*
 * Code-behind for a Blazor grid page that lists, creates, edits and deletes security roles. On
 * first render it loads the administrator's claims and stops unless they have view rights on the
 * Administration module. It then builds the option lists and turns each role's stored claims,
 * which are semicolon-separated integer lists keyed by claim group name, into display names. The
 * create and update handlers turn those names back into ids. Before each call to SecurityService,
 * the create, update and delete handlers reload the claims through FreshAdminClaims, then patch
 * the in-memory Roles list. Tenant and external system names typed into a row are resolved against
 * the loaded lists, with limits for users who are not global administrators.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Portal.Data.Admin;
using Brateria.Enterprise.Portal.Services;
using Brateria.Enterprise.Portal.Services.SelectionList;
using System.Security.Claims;
using Telerik.Blazor.Components;
using Claim = System.Security.Claims.Claim;

namespace Brateria.Enterprise.Portal.Pages;

public class AdminRolesModel : CompBase<AdminRoles>
{
	/// <summary>
	/// Assigned by the grid once it renders, so AddNewRole only works after the first render.
	/// </summary>
	protected TelerikGrid<RoleViewModel>? GridRef;
	/// <summary>
	/// Id/name pairs used in both directions: stored workflow ids become names on load, and names
	/// become ids on save. Saving uses First, so a workflow name missing from this list throws
	/// inside the handler's catch.
	/// </summary>
	private readonly List<ProjectComponent> _workflows = new();
	/// <summary>
	/// Set on first render and replaced before every create, update or delete; GetUserTenant,
	/// GetValidTenant and GetValidExternalSystem dereference it, so they need the first render to
	/// have finished.
	/// </summary>
	private ClaimsGroup _cg;

	public List<RoleViewModel> Roles { get; set; }
	protected IReadOnlyList<SelectionListInventoryEdit> AllInventories { get; set; } = Array.Empty<SelectionListInventoryEdit>();
	protected IReadOnlyList<InventoryAccessLabelChoice> AllInventoryLabels { get; set; } = Array.Empty<InventoryAccessLabelChoice>();

	[Inject]
	private IServiceScopeFactory ScopeFactory { get; set; }

	[Inject]
	private ModalService ModalService { get; set; }

	[Inject]
	private SpinnerService SpinnerService { get; set; }

	[CascadingParameter] private Task<AuthenticationState> AuthenticationStateTask { get; set; }

	protected List<Tenants> AllTenants { get; set; }
	protected List<ExternalSystems> AllExternalSystems { get; set; }
	protected List<string> AllModules { get; set; }
	protected List<string> AllWorkflows { get; set; }
	protected List<string> AllOther { get; set; }

	/// <summary>
	/// Labels offered for a role are those whose tenant matches the role's resolved tenant and
	/// whose inventory is one of the role's selected inventories; GetValidTenant can throw for a
	/// non-global admin naming an unauthorized tenant.
	/// </summary>
	protected IEnumerable<InventoryAccessLabelChoice> LabelsFor(RoleViewModel role) =>
		AllInventoryLabels.Where(x => x.TenantId == GetValidTenant(role)?.Id && role.InventoryIds.Contains(x.InventoryId));

	private string LabelNames(RoleViewModel role) =>
		string.Join(", ", AllInventoryLabels.Where(x => role.InventoryAccessLabelIds.Contains(x.Id)).Select(x => x.DisplayName));

	/// <summary>
	/// Replacing the inventory selection also drops label grants that fall out of scope. Example:
	/// labels A on inventory 1 and B on inventory 2, selection changed to [1], leaves only A and
	/// rebuilds the display string from it.
	/// </summary>
	protected void InventoriesChanged(RoleViewModel role, List<Guid> ids)
	{
		role.InventoryIds = ids;
		// Keep labels inside selected scope
		var keep = LabelsFor(role).Select(x => x.Id).ToHashSet();
		role.InventoryAccessLabelIds = role.InventoryAccessLabelIds.Where(keep.Contains).ToList();
		role.InventoryAccessLabelsString = LabelNames(role);
	}

	/// <summary>
	/// The tenant name must be set first, because InventoriesFor resolves the tenant from it;
	/// inventories outside the new tenant are dropped, and passing through InventoriesChanged trims
	/// the labels too.
	/// </summary>
	protected void RoleTenantChanged(RoleViewModel role, string tenant)
	{
		role.TenantName = tenant;
		// Keep/clear scope safely
		InventoriesChanged(role, role.InventoryIds.Where(id => InventoriesFor(role).Any(x => x.Id == id)).ToList());
	}

	protected IEnumerable<SelectionListInventoryEdit> InventoriesFor(RoleViewModel role) =>
		AllInventories.Where(x => x.TenantId == GetValidTenant(role)?.Id);

	private string InventoryNames(RoleViewModel role) =>
		string.Join(", ", AllInventories.Where(x => role.InventoryIds.Contains(x.Id)).Select(x => x.RepositoryName));

	public AdminRolesModel()
	{
		// match the 6 headers rendered in the grid's columns
		ColumnFilters = new List<string> { "Name", "WorkflowsString", "OtherActionsString", "ModulesString", "TenantName", "ExternalSystemName" };
	}


	/// <summary>
	/// All loading happens only on the first render, so the grid first draws with no data and is
	/// redrawn by the StateHasChanged call at the end.
	/// </summary>
	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		await base.OnAfterRenderAsync(firstRender);
		if (!firstRender)
		{
			return;
		}
		LogDebug("Start Roles OnAfterRenderAsync");

		try
		{
			SpinnerService.Show(GetTranslation("Message_Spinner_Roles_Loading"));
			ClaimsPrincipal user = (await AuthenticationStateTask!).User;
			using (IServiceScope scope = ScopeFactory.CreateScope())
			{
				var svcProjects = scope.ServiceProvider.GetService<ProjectManager>();
				var svcSecurity = scope.ServiceProvider.GetService<SecurityService>();
				_cg = await svcSecurity!.LoadClaims(user);
				if (!_cg.HasModuleView(Modules.Administration))
				{
					// Caught by the outer catch below, which logs it and shows the initialization
					// error message.
					throw new UnauthorizedAccessException();
				}
				var temp = new List<RoleViewModel>();
				// The enum value -1 is listed under the "[ALL MODULES]" name and every other value
				// under its enum name; ConvertModule reverses this when saving.
				Array modulevals = Enum.GetValues(typeof(Modules));
				var modules = new List<string>();
				foreach (var m in modulevals)
				{
					if ((int)m == -1)
					{
						modules.Add("[ALL MODULES]");
					}
					else
					{
						modules.Add(m.ToString());
					}
				}
				Array claimvals = Enum.GetValues(typeof(ClaimTypesGeneral));
				if (!_cg.HasGlobalAdmin())
				{
					claimvals = Enum.GetValues(typeof(ClaimTypesGeneral)).Cast<ClaimTypesGeneral>().ToArray();
				}
				var otherActions = new List<string>();
				foreach (var a in claimvals)
				{
					var val = (ClaimTypesGeneral)a;
					if ((int)val == -1)
					{
						otherActions.Add("[ALL ACTIONS]");
					}
					else if (!a.ToString().StartsWith("Dr") && !a.ToString().StartsWith("Val"))
					{
						otherActions.Add(a.ToString());
					}
				}
				List<Workflows> allWorkflows = (await svcProjects.GetAllWorkflowsByTenantAsync(_cg)).ToList();
				_workflows.AddRange(allWorkflows.Select(p => new ProjectComponent { Id = p.Id, Name = p.Name }).OrderBy(p => p.Name).ToList());
				if (_cg.HasGlobalAdmin())
				{
					// The -1 "all workflows" entry exists only for global admins, so for other
					// users a stored -1 finds no match during role loading and is skipped.
					_workflows.Insert(0, new ProjectComponent { Id = -1, Name = "[ALL WORKFLOWS]" });
				}
				AllModules = modules;
				AllOther = otherActions;
				AllWorkflows = _workflows.Select(p => p.Name).ToList();
				Roles = new List<RoleViewModel>();
				// Inventories and labels are loaded before the roles because the per-role display
				// strings below are built from these lists.
				AllInventories = await scope.ServiceProvider
					.GetRequiredService<SelectionListInventoryAdminService>()
					.ListForRolesAsync(user);
				AllInventoryLabels = await scope.ServiceProvider
					.GetRequiredService<InventoryAccessLabelService>()
					.OptionsForRolesAsync(user);
				await svcSecurity.GetAllRolesAsync(_cg, true, true);
				// GetAllRolesAsync fills svcSecurity.Roles, and only roles of the Security type
				// are shown.
				var tempRoles = svcSecurity.Roles.Where(p => p.RoleType == RoleTypes.Security).ToList();
				AllTenants = await svcSecurity.GetAllTenantsAsync(_cg);
				AllExternalSystems = await svcSecurity.GetAllExternalSystemsAsync();
				foreach (SecurityRole r in tempRoles!)
				{
					var cp = new RoleViewModel
					{
						Name = r.Name,
						Id = r.Id,
						TenantName = r.Tenant?.Name,
						ExternalSystemName = r.ExternalSystem?.Name,
						InventoryAccessLabelIds = r.InventoryGrants.SelectMany(x => x.LabelGrants).Select(x => x.LabelId).ToList(),
						InventoryAccessLabelsString = string.Join(", ", AllInventoryLabels.Where(x => r.InventoryGrants.SelectMany(g => g.LabelGrants).Any(g => g.LabelId == x.Id)).Select(x => x.DisplayName)),
						InventoryIds = r.InventoryGrants.Select(x=> x.InventoryId).ToList()
					};
					// Must run after the initializer, because InventoryNames reads
					// cp.InventoryIds.
					cp.InventoriesString = InventoryNames(cp); ;
					var claims = r.Claims;
					foreach (SecurityRoleClaim c in claims)
					{
						IEnumerable<int>? values = null;
						try
						{
							// A value such as "3;-1" yields 3 and -1. The Select is lazy, so a bad
							// number only throws while the switch enumerates it; values already
							// added stay, and the catch skips the rest of that claim.
							values = c.ClaimValue.Split(";", StringSplitOptions.RemoveEmptyEntries).Select(p => int.Parse(p));
							// A claim type that names no ClaimGroups member throws and is skipped
							// silently; parsed groups other than the three below fall through
							// unused.
							var test = (ClaimGroups)Enum.Parse(typeof(ClaimGroups), c.ClaimType);
							switch (test)
							{
								case ClaimGroups.Modules:
									foreach (var i in values)
									{
										var val = (Modules)i;
										if ((int)val == -1)
										{
											cp.Modules.Add("[ALL MODULES]");
										}
										else
										{
											cp.Modules.Add(((Modules)i).ToString());
										}
									}
									break;
								case ClaimGroups.Workflows:
									foreach (var v in values)
									{
										// Workflow ids with no entry in _workflows are dropped
										// from the role's display.
										ProjectComponent? wf = _workflows.FirstOrDefault(p => p.Id == v);
										if (wf != null)
										{
											cp.Workflows.Add(wf!.Name);
										}
									}
									break;
								case ClaimGroups.Other:
									foreach (var w in values)
									{
										var val = (ClaimTypesGeneral)w;
										if ((int)val == -1)
										{
											cp.OtherActions.Add("[ALL ACTIONS]");
										}
										else
										{
											cp.OtherActions.Add(((ClaimTypesGeneral)w).ToString());
										}
									}
									break;
							}
						}
						catch (Exception ex)
						{
						}
					}
					// Sorted so the displayed order does not depend on the order the values were
					// stored in.
					cp.Workflows.Sort();
					cp.OtherActions.Sort();
					cp.Modules.Sort();
					temp.Add(cp);
				}
				this.Roles = temp;
			}
			// Needed because the data arrived after rendering; without it the grid stays empty
			// until some other event redraws it.
			StateHasChanged();
			LogDebug("End Roles OnAfterRenderAsync");
		}
		catch (Exception ex)
		{
			LogError(ex, "UserManagementFunctRoles initialization failed");
			SendError("Message_Error_Role_Initializing");
		}
		finally
		{
			SpinnerService?.Hide();
		}
	}

	/// <summary>
	/// The edited row's workflow names are mapped to ids here, while modules and other actions are
	/// passed to UpdateRoleAsync as names. On success, the matching row in Roles, found by Id,
	/// receives the edited fields and rebuilt display strings.
	/// </summary>
	protected async Task UpdateHandler(GridCommandEventArgs args)
	{
		LogDebug("Start Roles UpdateHandler");
		try
		{
			var r = args.Item as RoleViewModel;
			SpinnerService.Show(GetTranslation("Message_Spinner_Role_Updating"));
			using (IServiceScope scope = ScopeFactory.CreateScope())
			{
				var svcSecurity = scope.ServiceProvider.GetService<SecurityService>();
				// Example: workflows ["Alpha", "Beta"] with ids 7 and 12 become "7;12".
				string? wfgroups = string.Join(";", r?.Workflows?.Select(p => _workflows.First(q => q.Name == p).Id)!);
				// Claims are reloaded right before the change so that admin rights revoked since
				// page load take effect; an UnauthorizedAccessException lands in the catch below.
				_cg = await FreshAdminClaims(scope.ServiceProvider, svcSecurity!);
				var ret = await svcSecurity!.UpdateRoleAsync(
					_cg, r.Id, r.Name, wfgroups, r.Modules, r.OtherActions, GetValidTenant(r)?.Id, GetValidExternalSystem(r)?.Id, null,
					r.InventoryIds, r.InventoryAccessLabelIds);
				// Logged before the result is checked, so failed attempts are logged as well.
				LogInformation("Update role " + r.Name, "update", r.Name);
				if (ret.Succeeded)
				{
					var rec = Roles!.FirstOrDefault(c => c.Id == r.Id);
					if (rec != null)
					{
						rec.Modules = r.Modules;
						rec.Name = r.Name;
						rec.Profiles = r.Profiles;
						rec.OtherActions = r.OtherActions;
						rec.Workflows = r.Workflows;
						rec.TenantName = r.TenantName;
						rec.ExternalSystemName = r.ExternalSystemName;
						rec.InventoryAccessLabelIds = r.InventoryAccessLabelIds.ToList();
						rec.InventoryAccessLabelsString = LabelNames(r);
						rec.InventoryIds = r.InventoryIds;
						rec.InventoriesString = InventoryNames(r);
					}
					SendMessage("Message_Role_Updated", new string[] { r.Name });
				}
				else
				{
					LogError(null, "Error processing Update Role {0}", string.Join(Environment.NewLine, ret.Errors.Select(p => p.Description)));
					SendError(string.Format(GetTranslation("Message_Error_RoleUpdate"), r!.Name)); ;
				}
			}
			LogDebug("End Roles UpdateHandler");
		}
		catch (Exception ex)
		{
			LogError(ex, "Error processing Update Role");
			SendError("Message_Error_General");
		} 
		finally
		{
			SpinnerService?.Hide();
		}
		// Runs after finally so the grid redraws whether the update succeeded or not.
		StateHasChanged();
	}

	/// <summary>
	/// Two checks run in order: SelectionListAccessService must report CanAdmin, and only then are
	/// the user's claims loaded for the service call.
	/// </summary>
	private async Task<ClaimsGroup> FreshAdminClaims(IServiceProvider services, SecurityService security)
	{
		var user = (await AuthenticationStateTask!).User;
		var access = await services.GetRequiredService<SelectionListAccessService>()
			.GetStateAsync(user);
		if (!access.CanAdmin)
			throw new UnauthorizedAccessException();

		return await security.LoadClaims(user);
	}

	protected void DeleteHandler(GridCommandEventArgs args)
	{
		LogDebug("Start Roles DeleteHandler");
		var r = args!.Item as RoleViewModel;
		// The confirm callback is an async Action, so its work runs without being awaited. Its own
		// try/catch is the only error handling. It reloads the administrator's claims before deleting.
		ModalService.ShowPopupConfirm(GetTranslation("Message_Role_Delete_Title"), string.Format(GetTranslation("Message_Role_Delete_Confirm"), r.Name), 
		new Action (async () =>
		{
			try
			{
				SpinnerService.Show(GetTranslation("Message_Spinner_Role_Deleting"));
				using (IServiceScope scope = ScopeFactory.CreateScope())
				{
					var svc = scope.ServiceProvider.GetService<SecurityService>();
					_cg = await FreshAdminClaims(scope.ServiceProvider, svc!);
					var ret = await svc!.DeleteRoleAsync(_cg, r.Id);
					LogInformation("Delete role " + r.Name, "update", r.Name);
					if (ret.Succeeded)
					{
						// Removes the row by reference, so it relies on args.Item being the same
						// object held in Roles.
						Roles!.Remove(r);
						SendMessage("Message_Role_Deleted", new string[] { r.Name });
					}
					else
					{
						LogError(null, "Error processing Delete Role {0}", string.Join(Environment.NewLine, ret.Errors.Select(p => p.Description)));
						SendError("Message_Error_General_Parameter", new object[] { string.Join(Environment.NewLine, ret.Errors.Select(p => p.Description)) });
					}
					// A new list instance is assigned even on failure, giving the grid a changed
					// reference to redraw from.
					Roles = new List<RoleViewModel>(Roles);
				}
				LogDebug("End Roles DeleteHandler");
			}
			catch (Exception ex)
			{
				LogError(ex, "Error processing Delete Role");
				SendError("Message_Error_General");
			}
			finally
			{
				SpinnerService?.Hide();
			}
			StateHasChanged();
		}), 
		true, false, false, false);
	}

	/// <summary>
	/// Builds a complete SecurityRole from the inserted row, with claim values encoded the same way
	/// role loading decodes them, and on success puts the row at the top of Roles.
	/// </summary>
	protected async Task CreateHandler(GridCommandEventArgs args)
	{
		LogDebug("Start Roles CreateHandler");
		try
		{
			var r = args!.Item as RoleViewModel;
			SpinnerService.Show(GetTranslation("Message_Spinner_Role_Creating"));
			string? claims = "";
			// Example: ["[ALL ACTIONS]", "X"] becomes "-1;" followed by X's integer value; an
			// unknown action name makes Enum.Parse throw, which ends in the creation error
			// message.
			foreach (string a in r!.OtherActions)
			{
				if (a == "[ALL ACTIONS]")
				{
					claims += (string.IsNullOrEmpty(claims) ? "" : ";") + (-1).ToString();
				}
				else
				{
					claims += (string.IsNullOrEmpty(claims) ? "" : ";") + ((int)Enum.Parse(typeof(ClaimTypesGeneral), a)).ToString();
				}
			}
			LogInformation("Create role " + r.Name, "update", r.Name);
			// NormalizedName is upper-cased and trimmed, while Name keeps the text exactly as
			// entered.
			var role = new SecurityRole
			{
				Name = r.Name,
				NormalizedName = r.Name.ToUpper().Trim(),
				RoleType = RoleTypes.Security,
				TenantId = GetValidTenant(r)?.Id,
				ExternalSystemId = GetValidExternalSystem(r)?.Id,
				InventoryGrants = r.InventoryIds.Distinct().Select(id => new SecurityRoleInventory
				{
					InventoryId = id,
					LabelGrants = AllInventoryLabels
						.Where(x => x.InventoryId == id && r.InventoryAccessLabelIds.Contains(x.Id))
						.Select(x => new SecurityRoleInventoryLabel
						{
							InventoryId = id,
							LabelId = x.Id
						}).ToList()
				}).ToList(),

				Claims = new List<SecurityRoleClaim>()
				{
					new SecurityRoleClaim(ClaimGroups.Modules.ToString(),string.Join(";",r.Modules.Select(p=> ConvertModule(p)))),
					new SecurityRoleClaim(ClaimGroups.Workflows.ToString(),string.Join(";",r.Workflows.Select(p=> _workflows.First(q=> q.Name == p).Id))),
					new SecurityRoleClaim(ClaimGroups.Other.ToString(),claims)
				}
			};
			using (IServiceScope scope = ScopeFactory.CreateScope())
			{
				var svc = scope.ServiceProvider.GetService<SecurityService>();
				_cg = await FreshAdminClaims(scope.ServiceProvider, svc!);
				var ret = await svc!.CreateRoleAsync(_cg, role);
				if (ret.Succeeded)
				{
					// The new id is read back from the role object after CreateRoleAsync returns.
					r.Id = role.Id;
					r.InventoriesString = InventoryNames(r);
					r.InventoryAccessLabelsString = LabelNames(r);
				}
				else
				{
					LogError(null, "Error processing Create Role {0}", string.Join(Environment.NewLine, ret.Errors.Select(p => p.Description)));
					SendError("Message_Error_Role_Create");
				}
				if (ret.Succeeded)
				{
					Roles!.Insert(0, r);
					SendMessage("Message_Role_Added", new string[] { r.Name });
				}
				// Assigns a new list instance so the grid sees a changed reference, whether or not
				// the insert happened.
				Roles = new List<RoleViewModel>(Roles);
			}
			LogDebug("End Roles CreateHandler");
		}
		catch (Exception ex)
		{
			LogError(ex, "Error processing Create Role");
			SendError("Message_Error_Role_Create");
		}
		finally
		{
			SpinnerService?.Hide();
		}
		StateHasChanged();
	}

	/// <summary>
	/// Reverse of the module naming used on load: "[ALL MODULES]" maps to -1, and any other name
	/// must exactly match a Modules member or Enum.Parse throws.
	/// </summary>
	private int ConvertModule(string module)
	{
		if (module.Equals("[ALL MODULES]"))
		{
			return -1;
		}
		else
		{
			return (int)Enum.Parse(typeof(Modules), module);
		}
	}

	/// <summary>
	/// Cancels any row being edited and opens the grid's insert row with the tenant prefilled to
	/// the user's own tenant name.
	/// </summary>
	protected async Task AddNewRole()
	{
		GridState<RoleViewModel> state = GridRef.GetState();
		state.EditItem = null;
		state.OriginalEditItem = null;
		state.InsertedItem = new RoleViewModel { TenantName = GetUserTenant()?.Name };
		await GridRef!.SetStateAsync(state);
	}

	/// <summary>
	/// Matches the user's tenant either by its string TenantId, compared case-insensitively and
	/// only when it is not blank, or by its integer id.
	/// </summary>
	private Tenants? GetUserTenant()
	{
		return AllTenants?.FirstOrDefault(p =>
			(!string.IsNullOrWhiteSpace(p.TenantId) &&
			 p.TenantId.Equals(_cg.User.TenantId, StringComparison.OrdinalIgnoreCase))
			|| p.Id == _cg.User.TenantIntId);
	}

	/// <summary>
	/// Throws whenever the user's own tenant is missing, even for global admins. For a global admin
	/// it returns the tenant named on the row, or null for a blank or unknown name. For anyone else
	/// a blank or unknown name falls back to their own tenant, which must be in their claims.
	/// Example: a tenant-T1 admin entering an unclaimed T2 gets an exception, while entering
	/// nothing gets T1.
	/// </summary>
	private Tenants GetValidTenant(RoleViewModel? r)
	{
		var userTenant = GetUserTenant() 
			?? throw new Exception("User tenant cannot be found. Please setup tenants first");

		// Resolve requested tenant by name
		var requestedTenant = AllTenants!.FirstOrDefault(p => !string.IsNullOrWhiteSpace(r?.TenantName) && p.Name.Equals(r.TenantName, StringComparison.OrdinalIgnoreCase));

		// If User is NOT a global admin, they must be restricted to their own tenant
		if (!_cg.HasGlobalAdmin())
		{
			requestedTenant ??= userTenant;
			if (!_cg.HasTenantId(requestedTenant.TenantId))
				throw new Exception("User attempting to specify unauthorized tenant");
		}

		return requestedTenant;
	}
	/// <summary>
	/// Only global admins can attach an external system; for everyone else the result is always
	/// null, and an unknown name also yields null.
	/// </summary>
	private ExternalSystems? GetValidExternalSystem(RoleViewModel? r)
	{
		if (!_cg.HasGlobalAdmin())
		{
			return null;
		}
		if (string.IsNullOrEmpty(r.ExternalSystemName))
		{
			return null;
		}
		return AllExternalSystems!.FirstOrDefault(p => p.Name.Equals(r.ExternalSystemName, StringComparison.OrdinalIgnoreCase));
	}

	protected bool HasGlobalAdmin()
	{
		// Returns false before the claims are loaded on first render.
		return _cg?.HasGlobalAdmin() ?? false;
	}

	protected bool GetChecked(List<string> items, string text)
	{
		return items.Contains(text);
	}

	internal void LogInformation(string messageTemplate, string Action, string Name)
	{
		var type = "Roles";
		// The caller's text is appended to the structured template, so any placeholders in it are
		// also treated as template properties.
		Serilog.Log.Information("[{AdminType} {Action} {Name}] " + messageTemplate, type, Action, Name);
	}

	/// <summary>
	/// The isDisposed guard makes repeated calls harmless. Managed cleanup runs only when
	/// disposing, and it closes any open modal and hides the spinner along with dropping the cached
	/// lists.
	/// </summary>
	protected override void Dispose(bool disposing)
	{
		if (this.isDisposed)
		{
			return;
		}
		LogInfo("Dispose Roles");
		base.Dispose(disposing);
		if (!disposing)
		{
			return;
		}
		GridRef?.Dispose();
		GridRef = null;
		AllWorkflows?.Clear();
		AllWorkflows = null;
		AllModules?.Clear();
		AllModules = null;
		AllOther?.Clear();
		AllOther = null;
		AllExternalSystems?.Clear();
		AllExternalSystems = null;
		ScopeFactory = null;
		ModalService?.Close();
		ModalService = null;
		SpinnerService?.Hide();
		SpinnerService = null;
		Roles?.Clear();
		Roles = null;
		isDisposed = true;
	}
}
