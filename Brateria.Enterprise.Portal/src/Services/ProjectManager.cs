/*
 * Loads the active projects' configuration files into shared static collections, and serves the
 * portal's database reads and writes for projects, accounts, workflows and services.
 * LoadProjectCollections reads the active project rows, then, under a lock, reloads any project
 * whose file changed or whose last load failed, and feeds its XML to several static collections.
 * The query methods each open and dispose their own context from the factory. Some of them also
 * rebuild the instance's Projects, Accounts and Workflows component lists, so those lists reflect
 * the last such call. The update and service-control methods load one row, change it and save.
 * They report success or the exception message through an UpdateResult instead of throwing.
 */
using Microsoft.EntityFrameworkCore;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Routing.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Portal.Data;
using Brateria.Enterprise.Structures.DbContexts;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml;
using Serilog;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Brateria.Enterprise.Portal.Data.Admin;
using Brateria.Enterprise.Common.Exceptions;

namespace Brateria.Enterprise.Portal.Services
{
	/// <summary>
	/// One instance holds the cached component lists; the three list-building methods clear them
	/// before refilling, so concurrent callers on the same instance see each other's results.
	/// </summary>
	public class ProjectManager
	{
		/// <summary>
		/// Every method creates a fresh context from this factory and disposes it before returning,
		/// so no tracked entities survive between calls.
		/// </summary>
		private readonly IDbContextFactory<SqlDbContext> _factory;
		private readonly Microsoft.Extensions.Logging.ILogger _logger;
		private readonly IConfiguration _configuration;
		/// <summary>
		/// These backing fields stay null until a property getter first creates an empty list.
		/// </summary>
		private List<ProjectComponent>? _projects;
		private List<ProjectComponent>? _workflows;
		private List<ProjectComponent>? _accounts;
		private List<ProjectComponent>? _profiles;
		/// <summary>
		/// Taken only by LoadProjectCollections, around the part that changes the static project
		/// and settings collections.
		/// </summary>
		private readonly object _myLock = new object();

		public ProjectManager(IDbContextFactory<SqlDbContext> factory, ILogger<ProjectManager> logger, IConfiguration iConfig)
		{
			_factory = factory;
			_logger = logger;
			_configuration = iConfig;
		}

		/// <summary>
		/// The database read happens before the lock because an await is not allowed inside a lock
		/// body. Per-project failures are logged and recorded on the cached LoadedProject entry,
		/// not thrown, and the method returns true once the loop ends.
		/// </summary>
		public async Task<bool> LoadProjectCollections()
		{
			List<Projects>? projects = null;
			using (SqlDbContext context = _factory.CreateDbContext())
				projects = await context.Projects
					.Where(p => p.IsActive)
					.ToListAsync();

			lock (_myLock)
			{
				// True only while no workflow profiles exist yet. The first project loaded in that
				// state passes false as the second argument to each LoadFromXml and gets
				// loadContent true; later projects pass the opposite. For example, with projects A
				// and B and no profiles, A gets false and B gets true.
				bool isFirstActiveProject = ProfilesCollection.WorkflowProfiles == null;
				foreach (Projects project in projects)
				{
					try
					{
						// A cached entry survives only when its file's last write time still
						// equals the recorded one and its previous load succeeded; otherwise it is
						// removed and rebuilt below.
						LoadedProject? profile = LoadedProjectsCollection.LoadedProjects.FirstOrDefault(q => q.ProjectGuid == project.ProjectGuid);
						if (profile != null)
						{
							if (File.GetLastWriteTimeUtc(profile.ProjectPath) != profile.LastModified || profile.IsLoaded == false)
							{
								LoadedProjectsCollection.LoadedProjects.Remove(profile);
								profile = null;
							}
						}

						// Load project
						try
						{
							if (profile == null)
							{
								// Deserialize project profile
								XmlDocument xmlDocument = new XmlDocument();
								// The configuration file is expected at the project's Path joined
								// with its Name plus the ".ocf_active" extension.
								string configFilePath = Path.Combine(project.Path, project.Name + ".ocf_active");
								profile = new LoadedProject()
								{
									ProjectPath = configFilePath,
									LastModified = File.GetLastWriteTimeUtc(configFilePath),
									ProjectGuid = project.ProjectGuid
								};

								Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(_logger, "Loading project: " + profile.ProjectPath);

								// The entry joins the cache before the file is read, so a failed
								// load still leaves an entry with IsLoaded false, which forces a
								// retry on the next call.
								LoadedProjectsCollection.LoadedProjects.Add(profile);

								if (!string.IsNullOrEmpty(configFilePath) && File.Exists(configFilePath))
								{
									xmlDocument.Load(configFilePath);

									XmlNode projectNode = xmlDocument.SelectSingleNode("Configuration");

									string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
									if (projectNode.Attributes["Version"].Value.Equals(version) == false)
									{
										throw new Exception($"Project '{project.Name}'is of an older version: {projectNode.Attributes["Version"].Value} and must be updated first");
									}

									// The same Configuration node and project guid go to each
									// settings collection in turn; the profiles call comes last.
									DatabasesCollection.LoadFromXml(projectNode, !isFirstActiveProject, project.ProjectGuid, false);
									ValidationRulesCollection.LoadFromXml(projectNode, !isFirstActiveProject, project.ProjectGuid, false);
									FieldFormattersCollection.LoadFromXml(projectNode, !isFirstActiveProject, project.ProjectGuid, false);
									LocatorsCollection.LoadFromXml(projectNode, !isFirstActiveProject, project.ProjectGuid, false);
									ProfilesCollection.LoadContentSettingsFromXml(projectNode, loadContent: isFirstActiveProject, !isFirstActiveProject, project.ProjectGuid, false, false);

									// AccountList is rebuilt from scratch on each load and keeps
									// only accounts whose settings have IsApiVisible true, along
									// with their API import fields.
									profile.AccountList = new List<LoadedAccount>();
									XmlNodeList accountSettings = projectNode.SelectNodes("AccountSettings/AccountSetting");
									LicenseSettings.Servers = new List<LicensedServer>();
									foreach (XmlNode accountSetting in accountSettings)
									{
										BaseAccountSettings setting = new BaseAccountSettings();
										setting.LoadFromXml(accountSetting, true);

										if (setting.IsApiVisible == true)
										{
											LoadedAccount account = new LoadedAccount(setting.Id, setting.ApiImportFields);
											profile.AccountList.Add(account);
										}
									}

									/// Add project
									Project? existingProject = ProjectsCollection.Projects.FirstOrDefault(q => q.Id == project.ProjectGuid);
									// Projects are matched by guid, so a reload updates the
									// existing entry in place instead of adding a duplicate.
									if (existingProject != null)
									{
										existingProject.Name = project.Name;
										existingProject.Id = project.ProjectGuid;
										existingProject.ProjectPath = configFilePath;
										existingProject.ProjectId = project.ProjectGuid;
									}
									else
									{
										ProjectsCollection.Projects.Add(new Project()
										{
											Id = project.ProjectGuid,
											Name = project.Name,
											ProjectPath = configFilePath,
											ProjectId = project.ProjectGuid
										});
									}
									// This is cleared only after a successful load, so if the
									// first project fails, the next project is still treated as
									// first.
									isFirstActiveProject = false;

									profile.IsLoaded = true;
									profile.LoadedNote = "";
								}
								else
								{
									// A missing or unreadable file is not an exception here. The
									// entry stays cached with IsLoaded false and a note, so the
									// next call tries again.
									Log.Error($"Error loading project '{project.Name}' path '{project.Path}'. It does not exist or is not accessible.");
									profile.IsLoaded = false;
									profile.LoadedNote = "Project does not exist or is not accessible";
								}
							}
						}
						catch (Exception x)
						{
							Log.Error($"Error loading project '{project.Name}' path '{project.Path}'. {x.Message}.");
							profile.IsLoaded = false;
							profile.LoadedNote = x.Message;
						}
					}
					catch (Exception x)
					{
						// Catches failures outside the load block, such as in the write-time
						// check, and also one thrown inside the inner handler itself.
						Log.Error($"Error loading project (2) '{project.Name}' path '{project.Path}'. {x.Message}.");
					}
				}
			}
			return true;
		}

		public SortedDictionary<string, string>? Reports { get; set; }

		/// <summary>
		/// The private setter lets the list builders replace the whole list; other callers can only
		/// change its contents.
		/// </summary>
		public List<ProjectComponent> Projects
		{
			get { return _projects ??= new List<ProjectComponent>(); }
			private set { _projects = value; }
		}

		public List<ProjectComponent> Workflows
		{
			get { return _workflows ??= new List<ProjectComponent>(); }
			private set { _workflows = value; }
		}

		public List<ProjectComponent> Accounts
		{
			get { return _accounts ??= new List<ProjectComponent>(); }
			private set { _accounts = value; }
		}

		public List<ProjectComponent> Profiles
		{
			get { return _profiles ??= new List<ProjectComponent>(); }
			private set { _profiles = value; }
		}

		/// <summary>
		/// Returns every project row, active or not, with no related data loaded.
		/// </summary>
		internal async Task<IEnumerable<Projects>> GetAllProjectsAsync(bool includeComponents = false)
		{
			using (SqlDbContext context = _factory.CreateDbContext())
			{
				return await context.Projects!.ToListAsync();
			}
		}

		/// <summary>
		/// Global admins get workflows of all tenants; other users get only those of their own
		/// tenant. Both cases require the workflow to be active and API-visible and its project to
		/// be active.
		/// </summary>
		internal async Task<IEnumerable<Workflows>> GetAllWorkflowsByTenantAsync(ClaimsGroup cg)
		{
			using (SqlDbContext context = _factory.CreateDbContext())
			{
				if (cg.HasGlobalAdmin())
				{
					return await context.Workflows!
						.Where(p => p.IsActive && p.IsApiVisible && p.Project!.IsActive)
						.Include(p => p.Tenant)
						.ToListAsync();
				}
				else
				{
					return await context.Workflows!
						.Where(p => p.IsActive && p.IsApiVisible && p.Project!.IsActive && p.Tenant!.TenantId == cg.User!.TenantId)
						.Include(p => p.Tenant)
						.ToListAsync();
				}
			}
		}

		/// <summary>
		/// Returns null when the id does not exist or the account is inactive or hidden from the
		/// API.
		/// </summary>
		internal async Task<Accounts?> GetAccountByIdAsync(int id)
		{
			using (SqlDbContext context = _factory.CreateDbContext())
			{
				return await context.Accounts!
					.Include(p => p.Project)
					.Where(p => p.IsActive && p.IsApiVisible && p.Id == id)
					.FirstOrDefaultAsync();
			}
		}

		/// <summary>
		/// Because ObjectGuid is a value type, no match yields Guid.Empty rather than null.
		/// </summary>
		internal async Task<Guid> GetWorkflowGuidByIdAsync(int id)
		{
			using (SqlDbContext context = _factory.CreateDbContext())
			{
				return await context.Workflows!
					.Where(p => p.IsActive && p.IsApiVisible && p.Id == id)
					.Select(p => p.ObjectGuid)
					.FirstOrDefaultAsync();
			}
		}

		/// <summary>
		/// Uses the same tenant rule as the workflow query, and also loads each account's project.
		/// </summary>
		internal async Task<IEnumerable<Accounts>> GetAllAccountsByTenantAsync(ClaimsGroup cg)
		{
			using (SqlDbContext context = _factory.CreateDbContext())
			{
				if (cg.HasGlobalAdmin())
				{
					return await context.Accounts!
						.Where(p => p.IsActive && p.IsApiVisible && p.Project!.IsActive)
						.Include(p => p.Tenant)
						.Include(p => p.Project)
						.ToListAsync();
				}
				else
				{
					return await context.Accounts!
						.Where(p => p.IsActive && p.IsApiVisible && p.Project!.IsActive && p.Tenant!.TenantId == cg.User!.TenantId)
						.Include(p => p.Tenant)
						.Include(p => p.Project)
						.ToListAsync();
				}
			}
		}

		/// <summary>
		/// With includeComponents true, it also empties the cached Accounts list without refilling
		/// it; inactive and hidden accounts are returned as well.
		/// </summary>
		internal async Task<IEnumerable<Accounts>> GetAllAccountsAsync(bool includeComponents)
		{
			using (SqlDbContext context = _factory.CreateDbContext())
			{
				if (includeComponents)
				{
					this.Accounts.Clear();
					return await context.Accounts!
						.Include(p => p.Tenant)
						.Include(p => p.Project)
						.ToListAsync();
				}
				else
				{
					return await context.Accounts!
						.ToListAsync();
				}
			}
		}
		/// <summary>
		/// Runs the same queries as GetAllAccountsAsync, returning every account row whatever its
		/// project or flags.
		/// </summary>
		internal async Task<IEnumerable<Accounts>> GetAllAccountsByProjectAsync(bool includeComponents)
		{
			using (SqlDbContext context = _factory.CreateDbContext())
			{
				if (includeComponents)
				{
					this.Accounts.Clear();
					return await
						context.Accounts!.Include(p => p.Tenant)
						.Include(p => p.Project)
						.ToListAsync();
				}
				else
				{
					return await context.Accounts!.ToListAsync();
				}
			}
		}

		internal async Task<IEnumerable<Workflows>> GetAllWorkflowsAsync(bool includeComponents)
		{
			using (SqlDbContext context = _factory.CreateDbContext())
			{
				if (includeComponents)
				{
					return await context.Workflows!
						.Include(p => p.Tenant)
						.Include(p => p.Project)
						.ToListAsync();
				}
				else
				{
					return await context.Workflows!.ToListAsync();
				}
			}
		}

		/// <summary>
		/// Skips rows whose ServerGuid is empty and groups the rest by server, ordered by
		/// ServiceIndex within each server.
		/// </summary>
		internal async Task<IEnumerable<Brateria.Enterprise.Common.Structures.Services>> GetAllServicesAsync()
		{
			using (SqlDbContext context = _factory.CreateDbContext())
			{
				return await context.Services!
					.Where(p => p.ServerGuid != Guid.Empty)
					.Include(p => p.ActivatedProject)
					.OrderBy(p => p.ServerGuid)
					.ThenBy(p => p.ServiceIndex)
					.ToListAsync();
			}
		}

		/// <summary>
		/// Builds the list of projects this user's claims allow. Accounts and workflows are loaded
		/// with the projects, so pruning works on the loaded collections and nothing is written
		/// back.
		/// </summary>
		internal async Task<IEnumerable<Projects>> GetAllProjectsByUserAsync(ClaimsGroup cg)
		{
			using (SqlDbContext context = _factory.CreateDbContext())
			{
				this.Projects.Clear();
				this.Accounts.Clear();
				this.Workflows.Clear();

				List<Projects> prj = await context.Projects
					.Where(p => p.IsActive)
					.Include(p => p.Accounts)		/// Must be here and not to Loop to properly remove
					.Include(p => p.Workflows)		/// Must be here and not to Loop to properly remove
					.ToListAsync();

				/// Remove unallowed items
				prj.RemoveAll(p => cg.HasProject(p.Id) == false);
				foreach (Projects p in prj)
				{
					// A claim on account -1 keeps all accounts; otherwise each account must be
					// claimed and active. The loop runs backwards so that removing index i leaves
					// the lower indices still to visit unchanged. For example, with three
					// accounts, removing index 2 and then 1 still leaves index 0 valid.
					if (cg.HasAccount(-1) == false)
						for (int i = p.Accounts!.Count - 1; i >= 0; i--)
							if (cg.HasAccount(p.Accounts.ElementAt(i).Id) == false || p.Accounts.ElementAt(i).IsActive == false)
								p.Accounts.Remove(p.Accounts.ElementAt(i));

					if (cg.HasWorkflow(-1) == false)
						for (int i = p.Workflows!.Count - 1; i >= 0; i--)
						{
							// A workflow is kept only if it is permitted, active and the user
							// holds Modules.Overview on it. Nothing is saved, so the removals
							// affect only the returned graph.
							if (cg.HasWorkflow(p.Workflows.ElementAt(i).Id) == false || p.Workflows.ElementAt(i).IsActive == false)
								p.Workflows.Remove(p.Workflows.ElementAt(i));
							else if (cg.HasModule(Modules.Overview, p.Workflows.ElementAt(i).Id) == false)
								p.Workflows.Remove(p.Workflows.ElementAt(i));
						}
				}

				// Projects is sorted by name, but Accounts and Workflows are appended project by
				// project in the query's order. Each project's slice is sorted on its own, so the
				// overall order is not a global sort.
				this.Projects = prj.Select(p => new ProjectComponent() { Id = p.Id, Name = p.Name }).OrderBy(p => p.Name).ToList();
				foreach (Projects p in prj)
				{
					// Project is reached through the back-reference that EF Core sets on entities
					// loaded via Include, so no separate project query is needed.
					Accounts.AddRange(p.Accounts!.Select(p => new ProjectComponent() { Id = p.Id, Name = p.Name, ProjectName = p.Project!.Name }).OrderBy(p => p.ProjectName).ThenBy(p => p.Name).ToList());
					Workflows.AddRange(p.Workflows!.Select(p => new ProjectComponent() { Id = p.Id, Name = p.Name, ProjectName = p.Project!.Name }).OrderBy(p => p.ProjectName).ThenBy(p => p.Name).ToList());
				}

				return prj;
			}
		}

		/// <summary>
		/// The filtered Include loads only active accounts. Workflows is cleared here but not
		/// refilled, so after this call that cached list is empty.
		/// </summary>
		internal async Task<IEnumerable<Projects>> GetAllActiveProjectsAndAccountsAsync()
		{
			using (SqlDbContext context = _factory.CreateDbContext())
			{
				this.Projects.Clear();
				this.Accounts.Clear();
				this.Workflows.Clear();

				List<Projects> prj = await context.Projects
					.Where(p => p.IsActive)
					.Include(p => p.Accounts!.Where(p => p.IsActive))
					.ToListAsync();

				this.Projects = prj.Select(p => new ProjectComponent() { Id = p.Id, Name = p.Name }).OrderBy(p => p.Name).ToList();
				foreach (Projects p in prj)
				{
					Accounts.AddRange(p.Accounts!.Select(p => new ProjectComponent() { Id = p.Id, Name = p.Name, ProjectName = p.Project!.Name }).OrderBy(p => p.ProjectName).ThenBy(p => p.Name).ToList());
				}
				return prj;
			}
		}

		/// <summary>
		/// Succeeded is set only after the save. A missing row becomes an error message in Errors,
		/// and so does any database exception.
		/// </summary>
		internal async Task<UpdateResult> UpdateProjectAsync(int projectId, bool isActive)
		{
			UpdateResult res = new UpdateResult();
			try
			{
				using (SqlDbContext context = _factory.CreateDbContext())
				{
					var project = await context.Projects!.FirstOrDefaultAsync(p => p.Id == projectId);
					if (project != null)
					{
						project.IsActive = isActive;
						await context.SaveChangesAsync();
						res.Succeeded = true;
					}
					else
						throw new Exception("Project no longer exists");
				}
			}
			catch (Exception x)
			{
				res.Errors.Add(new UpdateError(x.Message));
			}
			return res;
		}

		/// <summary>
		/// A null tenantId is written as given, and isGlobal and isVisible overwrite the stored
		/// flags unconditionally.
		/// </summary>
		internal async Task<UpdateResult> UpdateAccountAsync(int accountId, int? tenantId, bool isVisible, bool isGlobal)
		{
			UpdateResult res = new UpdateResult();
			try
			{
				using (SqlDbContext context = _factory.CreateDbContext())
				{
					var account = await context.Accounts!.FirstOrDefaultAsync(p => p.Id == accountId);
					if (account != null)
					{
						account.IsApiVisible = isVisible;
						account.TenantId = tenantId;
						account.IsGlobal = isGlobal;
						await context.SaveChangesAsync();
						res.Succeeded = true;
					}
					else
						throw new Exception("Account no longer exists");
				}
			}
			catch (Exception x)
			{
				res.Errors.Add(new UpdateError(x.Message));
			}
			return res;
		}

		/// <summary>
		/// Follows the same pattern as UpdateAccountAsync, applied to a workflow row.
		/// </summary>
		internal async Task<UpdateResult> UpdateWorkflowAsync(int workflowId, int? tenantId, bool isVisible, bool isGlobal)
		{
			UpdateResult res = new UpdateResult();
			try
			{
				using (SqlDbContext context = _factory.CreateDbContext())
				{
					var account = await context.Workflows!.FirstOrDefaultAsync(p => p.Id == workflowId);
					if (account != null)
					{
						account.IsApiVisible = isVisible;
						account.TenantId = tenantId;
						account.IsGlobal = isGlobal;
						await context.SaveChangesAsync();
						res.Succeeded = true;
					}
					else
						throw new Exception("Workflow no longer exists");
				}
			}
			catch (Exception x)
			{
				res.Errors.Add(new UpdateError(x.Message));
			}
			return res;
		}

		/// <summary>
		/// Every field is overwritten from the view model, except the three processing flags, which
		/// are always set to true. Any exception before the save, including an unknown project or
		/// account name, leaves the row unsaved and returns the message in Errors.
		/// </summary>
		internal async Task<UpdateResult> UpdateServiceAsync(int serviceId, ServiceViewModel service)
		{
			UpdateResult res = new UpdateResult();
			try
			{
				using (SqlDbContext context = _factory.CreateDbContext())
				{
					var serv = await context.Services!.FirstOrDefaultAsync(p => p.Id == serviceId);
					if (serv != null)
					{
						serv.DisplayName = service.DisplayName;
						serv.IsProcessNewObjects = true;
						serv.IsProcessPendingBatches = true;
						serv.IsProcessPendingRuleMatching = true;
						// Days are stored as one semicolon-joined string; for example, [1, 3, 5]
						// becomes "1;3;5". A null PollingDays throws here and is reported as an
						// error.
						serv.PollingDays = string.Join(";", service.PollingDays!.Select(p => p.ToString()));
						serv.PollingStartTime = service.PollingStartTime;
						serv.PollingEndTime = service.PollingEndTime;
						serv.PollingInterval = service.PollingInterval;
						serv.IsBalanceDossiers = service.IsBalanceDossiers;
						serv.ServiceType = service.ServiceType;

						// ActivatedProjectId is matched against the project's Name, not its Id. A
						// blank value detaches the project.
						if (string.IsNullOrWhiteSpace(service.ActivatedProjectId) == false)
						{
							var activeProject = await context.Projects!
								.FirstOrDefaultAsync(p => p.Name.Equals(service.ActivatedProjectId));
							if (activeProject != null)
								serv.ActivatedProject = activeProject;
							else
								throw new Exception("Project '" + service.ActivatedProjectId + "' no longer exists");
						}
						else
							serv.ActivatedProject = null;

						// The list is rebuilt from empty. "[ALL ACCOUNTS]", in any letter case, is
						// stored as -1, and any other name is resolved to an account id within the
						// activated project. For example, "[all accounts]" plus an account "Inbox"
						// with id 7 gives "-1;7".
						serv.ActivatedAccounts = "";
						if (service.ActivatedAccounts != null)
						{
							foreach (string acc in service.ActivatedAccounts)
								if (acc.Equals("[ALL ACCOUNTS]", StringComparison.OrdinalIgnoreCase))
									serv.ActivatedAccounts += (serv.ActivatedAccounts.Length > 0 ? ";" : "") + "-1";
								else
								{
									var account = await context.Accounts!
										.FirstOrDefaultAsync(p => p.Name == acc && p.Project!.Id == serv.ActivatedProject!.Id);
									if (account != null)
										serv.ActivatedAccounts += (serv.ActivatedAccounts.Length > 0 ? ";" : "") + account.Id;
									else
										throw new Exception("Account '" + acc + "' no longer exists or does not belong to this project");
								}
						}

						// Built the same way as ActivatedAccounts, including the -1 marker and the
						// check that each account belongs to the activated project.
						serv.PreferredAccounts = "";
						if (service.PreferredAccounts != null)
						{
							foreach (string acc in service.PreferredAccounts)
								if (acc.Equals("[ALL ACCOUNTS]", StringComparison.OrdinalIgnoreCase))
									serv.PreferredAccounts += (serv.PreferredAccounts.Length > 0 ? ";" : "") + "-1";
								else
								{
									var account = await context.Accounts!
										.FirstOrDefaultAsync(p => p.Name == acc && p.Project!.Id == serv.ActivatedProject!.Id);
									if (account != null)
										serv.PreferredAccounts += (serv.PreferredAccounts.Length > 0 ? ";" : "") + account.Id;
									else
										throw new Exception("Account '" + acc + "' no longer exists or does not belong to this project");
								}
						}

						// Every successful edit also marks the service for restart in the same
						// save.
						serv.IsRestartPending = true;
						await context.SaveChangesAsync();
						res.Succeeded = true;
					}
					else
						throw new Exception("Service no longer exists");
				}
			}
			catch (Exception x)
			{
				res.Errors.Add(new UpdateError(x.Message));
			}
			return res;
		}

		/// <summary>
		/// Only sets the start-pending flag and saves; it does not clear the stop, restart or abort
		/// flags.
		/// </summary>
		internal async Task<UpdateResult> StartServiceAsync(int serviceId)
		{
			UpdateResult res = new UpdateResult();
			try
			{
				using (SqlDbContext context = _factory.CreateDbContext())
				{
					var service = await context.Services!.FirstOrDefaultAsync(p => p.Id == serviceId);
					if (service != null)
					{
						service.IsStartPending = true;
						await context.SaveChangesAsync();
						res.Succeeded = true;
					}
					else
						throw new Exception("Service no longer exists");
				}
			}
			catch (Exception x)
			{
				res.Errors.Add(new UpdateError(x.Message));
			}
			return res;
		}

		/// <summary>
		/// Only sets the stop-pending flag and saves; it does not clear the other pending flags.
		/// </summary>
		internal async Task<UpdateResult> StopServiceAsync(int serviceId)
		{
			UpdateResult res = new UpdateResult();
			try
			{
				using (SqlDbContext context = _factory.CreateDbContext())
				{
					var service = await context.Services!.FirstOrDefaultAsync(p => p.Id == serviceId);
					if (service != null)
					{
						service.IsStopPending = true;
						await context.SaveChangesAsync();
						res.Succeeded = true;
					}
					else
						throw new Exception("Service no longer exists");
				}
			}
			catch (Exception x)
			{
				res.Errors.Add(new UpdateError(x.Message));
			}
			return res;
		}

		/// <summary>
		/// Only sets the restart-pending flag and saves; this is the same flag that
		/// UpdateServiceAsync sets.
		/// </summary>
		internal async Task<UpdateResult> RestartServiceAsync(int serviceId)
		{
			UpdateResult res = new UpdateResult();
			try
			{
				using (SqlDbContext context = _factory.CreateDbContext())
				{
					var service = await context.Services!.FirstOrDefaultAsync(p => p.Id == serviceId);
					if (service != null)
					{
						service.IsRestartPending = true;
						await context.SaveChangesAsync();
						res.Succeeded = true;
					}
					else
						throw new Exception("Service no longer exists");
				}
			}
			catch (Exception x)
			{
				res.Errors.Add(new UpdateError(x.Message));
			}
			return res;
		}

		/// <summary>
		/// Only sets the abort-pending flag and saves; a missing service id becomes an error in the
		/// result.
		/// </summary>
		internal async Task<UpdateResult> AbortServiceAsync(int serviceId)
		{
			UpdateResult res = new UpdateResult();
			try
			{
				using (SqlDbContext context = _factory.CreateDbContext())
				{
					var service = await context.Services!.FirstOrDefaultAsync(p => p.Id == serviceId);
					if (service != null)
					{
						service.IsAbortPending = true;
						await context.SaveChangesAsync();
						res.Succeeded = true;
					}
					else
						throw new Exception("Service no longer exists");
				}
			}
			catch (Exception x)
			{
				res.Errors.Add(new UpdateError(x.Message));
			}
			return res;
		}
	}
}
