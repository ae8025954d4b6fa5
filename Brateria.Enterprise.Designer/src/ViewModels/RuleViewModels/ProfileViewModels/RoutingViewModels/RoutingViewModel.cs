/*
 * Edits routing settings that name a target project, workflow and initial activity, plus a set of
 * OCR result migrations. The choices form a chain: changing the project clears the workflow, and
 * changing the workflow clears the activity. Each change raises notifications for the dependent
 * lists, whose getters rebuild their cached collections from the current settings on every read.
 * Projects and workflows are chosen by name, and the setters look those names up in the global
 * collections or in the selected project.
 */
using System;
using System.Linq;
using Brateria.Enterprise.Activities.Routing.Settings;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Common;
using Telerik.Windows.Data;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.RoutingViewModels
{
    public class RoutingViewModel : SettingsProfileViewModel
    {
        public RoutingViewModel(SettingsProfile selectedProfile, TreeViewItemViewModel parent)
            : base(selectedProfile, parent)
        {
            // Loads the workflows of a project that is already set, so the workflow lookups and
            // lists below can find them.
            LoadWorkflowsCollection(Settings.Project);
        }

        public RoutingSettings Settings
        {
            get => (RoutingSettings)SelectedProfile;
            set
            {
                SelectedProfile = value;
                this.OnPropertyChanged("Settings");
            }
        }


        public bool StopExecution
        {
            get => Settings.StopExecution;
            set
            {
                Settings.StopExecution = value;
                this.OnPropertyChanged("StopExecution");
            }
        }

        public string SelectedProject
        {
            // A null project means the current project, shown as the first list entry, which is
            // always "<Current Project>" because ProjectsList inserts it at index 0; the list is
            // built here only if the cache is empty.
            get => Settings.Project == null ? (_projectsList != null && _projectsList.Any()) ? _projectsList.First() : ProjectsList.First() : ((ISettingsObject)Settings.Project).Name;

            set
            {
                if (((ISettingsObject)Settings.Project)?.Name==value) return;

                // Choosing the current project clears Project and, through SelectedWorkflow, the
                // workflow and initial activity. Any other name must match a project exactly,
                // since First throws when none does.
                if (value.Equals("<Current Project>"))
                {
                    if (Settings.Project != null)
                    {
                        Settings.Project = null;
                        SelectedWorkflow = null;
                    }
                }
                else
                {
                    Settings.Project = ProjectsCollection.Projects.First(p => p.Name.Equals(value));
                    SelectedWorkflow = null;
                }

                LoadWorkflowsCollection(Settings.Project);
                OnPropertyChanged("SelectedProject");
                OnPropertyChanged("WorkflowsList");
                OnPropertyChanged("ActivitiesList");
            }
        }
        private RadObservableCollection<string> _projectsList;

        public RadObservableCollection<string> ProjectsList
        {
            get
            {
                if (_projectsList == null)
                {
                    _projectsList = new RadObservableCollection<string>();
                }

                // The list is cleared and refilled on every read; suspending notifications batches
                // these edits so bound controls are not updated item by item.
                _projectsList.SuspendNotifications();

                _projectsList.Clear();
                _projectsList.AddRange(ProjectsCollection.Projects.OrderBy(p => p.Name).Select(p => p.Name));
                _projectsList.Insert(0, "<Current Project>");

                _projectsList.ResumeNotifications();

                return _projectsList;
            }
        }

        public string SelectedWorkflow
        {
            get => ((ISettingsObject)Settings.Workflow)?.Name;

            set
            {
                if (value == null)
                {
                    Settings.Workflow = null;
                    Settings.InitialActvity = null;
                    OnPropertyChanged("SelectedWorkflow");
                    OnPropertyChanged("SelectedActivity");
                    OnPropertyChanged("ActivitiesList");
                    return;
                }

                if (!value.Equals(((ISettingsObject)Settings.Workflow)?.Name))
                {
                    // Without a project the name is looked up among the global workflow profiles,
                    // otherwise among the project's workflows; First throws if the name is missing
                    // from that source.
                    Settings.Workflow = Settings.Project == null
                        ? ProfilesCollection.WorkflowProfiles.First(p => p.Name.Equals(value)) as IWorkflow
                        : Settings.Project.WorkflowsCollection.First(p => ((ISettingsObject)p).Name.Equals(value) );
                    OnPropertyChanged("SelectedWorkflow");

                    // Resets the activity: with a null name FirstOrDefault finds no match and
                    // stores null.
                    SelectedActivity = null;
                    OnPropertyChanged("ActivitiesList");
                }
            }
        }

        private RadObservableCollection<string> _workflowsList;

        public RadObservableCollection<string> WorkflowsList
        {
            get
            {
                if (_workflowsList == null)
                {
                    _workflowsList = new RadObservableCollection<string>();
                }

                // The selected name is kept across the rebuild and assigned back afterwards; a
                // matching name does nothing in the setter, while null clears the workflow and
                // initial activity and raises their notifications.
                var selectedCache = SelectedWorkflow;
                _workflowsList.SuspendNotifications();

                _workflowsList.Clear();
                if (Settings.Project == null)
                {
                    // Global workflow profiles keep their collection order; project workflows are
                    // sorted by name.
                    _workflowsList.AddRange(ProfilesCollection.WorkflowProfiles.Select(p => p.Name));
                }
                else
                {
                    _workflowsList.AddRange(Settings.Project.WorkflowsCollection.OrderBy(p => ((ISettingsObject)p).Name).Select(p => ((ISettingsObject)p).Name));
                }

                _workflowsList.ResumeNotifications();

                SelectedWorkflow = selectedCache;
                return _workflowsList;
            }
        }

        public string SelectedActivity
        {
            get => Settings.InitialActvity?.Name;
            set
            {
                // Needs a workflow to be set; a name not found among its activities stores null
                // rather than throwing.
                Settings.InitialActvity = Settings.Workflow.Activities.FirstOrDefault(p => p.Name.Equals(value));
                this.OnPropertyChanged("SelectedActivity");
            }
        }

        private RadObservableCollection<string> _activitiesList;

        public RadObservableCollection<string> ActivitiesList
        {
            get
            {
                if (_activitiesList == null)
                {
                    _activitiesList = new RadObservableCollection<string>();
                }

                _activitiesList.SuspendNotifications();

                _activitiesList.Clear();
                if (Settings.Workflow != null)
                {
                    // Import and Other activities are left out, so this list never offers them as
                    // the starting activity.
                    _activitiesList.AddRange(
                        Settings.Workflow.Activities.Where(p =>
                            p.ActivityType != ActivityTypes.Import &&
                            p.ActivityType != ActivityTypes.Other)
                        .Select(p => p.Name));
                }
                _activitiesList.ResumeNotifications();

                return _activitiesList;
            }
        }


        public string OcrResultMigrationsString
        {
            // Formats each migration as "key > value" and joins them with semicolons, e.g. "A >
            // B;C > D".
            get => string.Join(";", Settings.OcrResultMigrations.Select(p => p.Key  + " > " + p.Value));
            set
            {
                // Blank input returns early and keeps the existing migrations.
                if (string.IsNullOrWhiteSpace(value)) return;
                // Every space is removed, including any inside keys and values, so the getter's "A
                // > B" reads back as "A>B".
                var migrationStrings = value.Replace(" ","").Split(";", StringSplitOptions.RemoveEmptyEntries);

                Settings.OcrResultMigrations.Clear();
                foreach (var migrationString in migrationStrings)
                {
                    var parts = migrationString.Split(">", StringSplitOptions.RemoveEmptyEntries);
                    // Only entries with exactly two non-empty parts are kept. Example:
                    // "a>b;c>d;e;f>g>h" yields a>b and c>d, because "e" has one part and "f>g>h"
                    // has three.
                    if (parts.Length == 2)
                    {
                        Settings.OcrResultMigrations.Add(new (parts[0],parts[1]));
                    }
                }
            }
        }

        private void LoadWorkflowsCollection(IProject project)
        {
            if (project != null)
                project.LoadWorkflowsCollection<Core.Settings.Workflow>();
        }
    }
}
