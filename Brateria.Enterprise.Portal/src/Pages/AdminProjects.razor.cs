/*
 * Builds and maintains the admin grid of projects, turning stored project records into
 * ProjectViewModel rows that carry load state, last-modified time and the services running each
 * project. The first render checks the user's claims and fills Projects; ReloadProjects rebuilds
 * the collections and the list; UpdateHandler saves grid edits and mirrors them into the matching
 * row. Row state comes from the shared LoadedProjectsCollection.LoadedProjects, matched by
 * ProjectGuid. Every operation shows the spinner and hides it in a finally block, so a failure
 * never leaves it on screen.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Portal.Data;
using Brateria.Enterprise.Portal.Data.Admin;
using Brateria.Enterprise.Portal.Services;
using System.Data;
using Telerik.Blazor.Components;

namespace Brateria.Enterprise.Portal.Pages
{
    public class AdminProjectsModel : CompBase<AdminRoles>
    {
        [Inject] ModalService? ModalService { get; set; }
        [Inject] SpinnerService? SpinnerService { get; set; }
        [Inject] IServiceScopeFactory? ScopeFactory { get; set; }
        [Inject] ProjectManager? ProjectManager { get; set; }

        [CascadingParameter]
        private Task<AuthenticationState>? AuthenticationStateTask { get; set; }

        protected TelerikGrid<ProjectViewModel>? GridRef;

        public List<ProjectViewModel> Projects { get; set; }

        public AdminProjectsModel() : base()
        {
            // Sets the base class's column filter list to the Name and Path columns.
            ColumnFilters = new List<string> { "Name", "Path" };
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            await base.OnAfterRenderAsync(firstRender);
            // Loading runs once, after the first render; later renders return here.
            if (!firstRender) return;
            LogDebug("Start Projects OnAfterRenderAsync");
            try
            {
                SpinnerService!.Show(GetTranslation("Message_Spinner_Projects_Loading"), 500);
                // A fresh scope gives the load its own SecurityService and ProjectManager rather
                // than the injected instance, which ReloadProjects uses instead.
                using (IServiceScope scope = ScopeFactory!.CreateScope())
                {
                    SecurityService securityService = scope.ServiceProvider.GetService<SecurityService>()!;
                    ProjectManager svcProjects = scope.ServiceProvider.GetService<ProjectManager>()!;
                    ClaimsGroup userClaims = await securityService.LoadClaims((await AuthenticationStateTask!).User);
                    // Both Administration module view and global admin are required; otherwise the
                    // exception goes to the catch below and Projects stays unassigned.
                    if (!userClaims.HasModuleView(Modules.Administration) || !userClaims.HasGlobalAdmin()) throw new System.UnauthorizedAccessException();
                    var temp = await svcProjects.GetAllProjectsAsync();
                    IEnumerable<Brateria.Enterprise.Common.Structures.Services> services = await svcProjects!.GetAllServicesAsync();
                    Projects = new List<ProjectViewModel>();
                    foreach (Projects project in temp)
                    {
                        // Inactive projects never consult the loaded collection; active ones must
                        // have a LoadedProjects entry with the same ProjectGuid.
                        bool Done = project.IsActive && LoadedProjectsCollection.LoadedProjects.FirstOrDefault(p => p.ProjectGuid == project.ProjectGuid)!.IsLoaded;
                        // An active, loaded project shows "OK", an active, unloaded one shows that
                        // entry's LoadedNote, and an inactive one shows an empty string.
                        string State = Done ? "OK" : project.IsActive ? LoadedProjectsCollection.LoadedProjects.FirstOrDefault(p => p.ProjectGuid == project.ProjectGuid)!.LoadedNote : "";
                        // ExecutingServices lists the DisplayName of each service whose
                        // ActivatedProject has this Id, so two such services named A and B give
                        // "A, B", and none gives "".
                        var Viewmodel = new ProjectViewModel
                        {
                            Id = project.Id,
                            Name = project.Name,
                            IsActive = project.IsActive,
                            Path = project.Path,
                            LastModified = project.IsActive ? LoadedProjectsCollection.LoadedProjects.First(p => p.ProjectGuid == project.ProjectGuid).LastModified : new DateTime(),
                            ExecutingServices = string.Join(", ", services.Where(p => p.ActivatedProject != null && p.ActivatedProject.Id == project.Id).Select(p => p.DisplayName)),
                            State = State
                        };
                        Projects.Add(Viewmodel);
                    }
                    LogDebug("End Projects OnAfterRenderAsync");
                }
            }
            catch (Exception ex)
            {
                LogError(ex, "UserManagementProjects initialization failed");
                SendError("Message_Error_InitializingProjects");
            }
            finally
            {
                SpinnerService?.Hide();
            }
            // Re-render after the finally block so the grid picks up the new list, or stays empty
            // after a caught failure.
            StateHasChanged();
        }

        // Save any changes done on the page to the database.
        protected async void UpdateHandler(GridCommandEventArgs args)
        {
            LogDebug("Start Projects UpdateHandler");
            try
            {
                SpinnerService!.Show(GetTranslation("Message_Spinner_Project_Updating"), 500);
                ProjectViewModel? Viewmodel = args.Item as ProjectViewModel;
                using IServiceScope scope = ScopeFactory!.CreateScope();
                ProjectManager svcProjects = scope.ServiceProvider.GetService<ProjectManager>()!;
                // Only Id and IsActive go to the database; the other edited fields are copied into
                // the local row only after a successful result.
                UpdateResult results = await svcProjects!.UpdateProjectAsync(Viewmodel!.Id, Viewmodel.IsActive);
                LogInformation($"Update project {Viewmodel.Name}", "update", Viewmodel.Name);
                if (results.Succeeded)
                {
                    // If no row has this Id the list is left as it is, but the success message is
                    // still sent.
                    ProjectViewModel? item = this.Projects.FirstOrDefault(c => c.Id == Viewmodel.Id);
                    if (item != null)
                    {
                        item.IsActive = Viewmodel.IsActive;
                        item.Name = Viewmodel.Name;
                        item.Path = Viewmodel.Path;
                        item.LastModified = Viewmodel.LastModified;
                        item.ExecutingServices = Viewmodel.ExecutingServices;
                    }
                    SendMessage("Message_Project_Updated", Viewmodel.Name);
                }
                else
                {
                    // All error descriptions are joined with new lines, so the log and the user
                    // message both show each failure on its own line.
                    LogError(null, "Error processing Update Project {0}", string.Join(Environment.NewLine, results.Errors!.Select(p => p.Description)));
                    SendError("Message_Error_General_Parameter", string.Join(Environment.NewLine, results.Errors!.Select(p => p.Description)));
                }
                StateHasChanged();
                LogDebug("End Projects UpdateHandler");
            }
            catch (Exception ex)
            {
                LogError(ex, "Error processing Update User");
                SendError("Message_Error_General");
            }
            finally
            {
                SpinnerService?.Hide();
            }
        }

        // Reload the project collections
        internal async Task<bool> ReloadProjects()
        {
            try
            {
                // Unlike the first load, this uses the injected ProjectManager and makes no claims
                // check.
                SpinnerService!.Show(GetTranslation("Message_Spinner_Projects_Loading"), 10);
                // The collections are rebuilt first so LoadedProjectsCollection reflects the
                // reload before the rows are built from it.
                await ProjectManager!.LoadProjectCollections();
                var temp = await ProjectManager!.GetAllProjectsAsync();
                IEnumerable<Brateria.Enterprise.Common.Structures.Services> services = await ProjectManager!.GetAllServicesAsync();
                Projects = new List<ProjectViewModel>();
                bool AllSucceeded = true;
                foreach (Projects project in temp)
                {
                    // Here an inactive project counts as done, so only an active project that
                    // failed to load makes AllSucceeded false; an active, unloaded project gives
                    // Done false, State set to its LoadedNote, and the error message.
                    bool Done = !project.IsActive || (project.IsActive && LoadedProjectsCollection.LoadedProjects.FirstOrDefault(p => p.ProjectGuid == project.ProjectGuid)!.IsLoaded);
                    string State = Done && project.IsActive ? "OK" : project.IsActive ? LoadedProjectsCollection.LoadedProjects.FirstOrDefault(p => p.ProjectGuid == project.ProjectGuid)!.LoadedNote : "";
                    if (!Done) AllSucceeded = false;

                    var Viewmodel = new ProjectViewModel
                    {
                        Id = project.Id,
                        Name = project.Name,
                        IsActive = project.IsActive,
                        Path = project.Path,
                        LastModified = project.IsActive ? LoadedProjectsCollection.LoadedProjects.First(p => p.ProjectGuid == project.ProjectGuid).LastModified : new DateTime(),
                        ExecutingServices = string.Join(", ", services.Where(p => p.ActivatedProject != null && p.ActivatedProject.Id == project.Id).Select(p => p.DisplayName)),
                        State = State
                    };
                    Projects.Add(Viewmodel);
                }
                if (AllSucceeded)
                    SendMessage("Message_Success_ProjectsReloaded");
                else
                    SendError("Message_Error_ProjectsReloadFailed");
            }
            catch (Exception ex)
            {
                LogError(ex, "Error reloading projects");
                // The raw exception message is passed to SendError, not a translation key.
                SendError(ex.Message);
            }
            finally
            {
                SpinnerService?.Hide();
                StateHasChanged();
            }

            // Returns true on every path, including after a caught exception; the outcome is
            // reported only through SendMessage or SendError.
            return true;
        }

        /// <summary>
        /// Uses List.Contains, which compares strings by exact, case-sensitive equality.
        /// </summary>
        protected bool GetChecked(List<string> items, string text)
        {
            return items.Contains(text);
        }

        internal void LogInformation(string messageTemplate, string Action, string Name)
        {
            string AdminType = "Projects";
            // The bracketed prefix adds AdminType, Action and Name as structured Serilog
            // properties ahead of the caller's template, with AdminType fixed to "Projects".
            Serilog.Log.Information("[{AdminType} {Action} {Name}] " + messageTemplate,
                AdminType, Action, Name);
        }

        protected override void Dispose(bool disposing)
        {
            // The isDisposed flag makes repeated calls do nothing.
            if (isDisposed) { return; }
            LogInfo("Dispose Projects");
            base.Dispose(disposing);
            // When not disposing, only the base cleanup runs; the managed references below are
            // released only on the disposing path, which is also the only path that sets
            // isDisposed.
            if (!disposing) { return; }

            GridRef?.Dispose(); GridRef = null;

            ScopeFactory = null;

            // Closes the modal before the reference is dropped, so no dialog remains open for a
            // disposed page.
            ModalService!.Close();
            ModalService = null;

            SpinnerService?.Hide(); SpinnerService = null;

            // Clears and drops the row list so the grid's items are released along with the page.
            Projects?.Clear(); Projects = null;

            isDisposed = true;
        }
    }
}
