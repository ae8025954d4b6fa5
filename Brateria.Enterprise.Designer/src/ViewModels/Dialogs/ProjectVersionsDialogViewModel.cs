/*
 * Lists a project's saved versions with the newest first, and lets the user compare one with the
 * current project or delete several at once. The dialog keeps two selections: SelectedVersion, the
 * single row that compare uses, and a separate list, set through SetSelectedVersions, that only
 * delete uses. Comparing and deleting both call ProjectVersioningService and report results or
 * errors through MessageHandler popups. The item view models below turn version and compare data
 * into display strings, replacing blank values with placeholders and shortening hashes to twelve
 * characters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Scripting.ProjectVersioning;
using Brateria.Enterprise.Designer.Views.Dialogs;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.ViewModels.Dialogs
{
    public class ProjectVersionsDialogViewModel : ViewModelBase
    {
        /// <summary>
        /// The single focused row; compare reads it, while delete ignores it and uses
        /// _selectedVersions.
        /// </summary>
        private ProjectVersionItemViewModel _selectedVersion;
        private string _statusMessage;
        /// <summary>
        /// Rows chosen for deletion; SetSelectedVersions replaces the whole list, and it is reset
        /// to just the focused row after construction and after a delete.
        /// </summary>
        private List<ProjectVersionItemViewModel> _selectedVersions = new List<ProjectVersionItemViewModel>();

        public ProjectVersionsDialogViewModel(ProjectVersionIndex index, string projectFolder, string currentConfigFile)
        {
            ProjectFolder = projectFolder;
            CurrentConfigFile = currentConfigFile;
            // A null index or a blank name falls back to the last segment of the folder path, e.g.
            // a folder ending in "Alpha" gives "Alpha"; a null index also yields an empty version
            // list below.
            ProjectName = string.IsNullOrWhiteSpace(index?.ProjectName) ? new DirectoryInfo(projectFolder).Name : index.ProjectName;
            // Sorting by CreatedAt in descending order puts the newest version first, so
            // FirstOrDefault on the next line selects it.
            Versions = new System.Collections.ObjectModel.ObservableCollection<ProjectVersionItemViewModel>((index?.Versions ?? new List<ProjectVersionEntry>()).OrderByDescending(p => p.CreatedAt).Select(p => new ProjectVersionItemViewModel(p)));
            SelectedVersion = Versions.FirstOrDefault();
            // The backup index path is built here only for the message; the index itself arrives
            // already loaded.
            StatusMessage = Versions.Count == 0 ? "No project versions found for this project." : $"{Versions.Count} project version(s) found in {Path.Combine(projectFolder, "Backup", "ProjectVersions.json")}";
            // Seeding the delete selection with the newest row lets delete work before the view
            // reports any multi-selection.
            _selectedVersions = SelectedVersion != null ? new List<ProjectVersionItemViewModel>() { SelectedVersion } : new List<ProjectVersionItemViewModel>();
        }

        public string ProjectName { get; }
        public string ProjectFolder { get; }
        public string CurrentConfigFile { get; }
        public System.Collections.ObjectModel.ObservableCollection<ProjectVersionItemViewModel> Versions { get; }
        public string StatusMessage
        {
            get { return _statusMessage; }
            private set
            {
                _statusMessage = value;
                OnPropertyChanged("StatusMessage");
            }
        }

        public ProjectVersionItemViewModel SelectedVersion
        {
            get { return _selectedVersion; }
            set
            {
                _selectedVersion = value;
                OnPropertyChanged("SelectedVersion");
                // Both flags depend only on SelectedVersion, so they are raised here; CanDelete
                // depends on _selectedVersions and is raised where that list changes.
                OnPropertyChanged("CanRestore");
                OnPropertyChanged("CanCompare");
            }
        }

        public bool CanRestore => SelectedVersion != null;
        public bool CanCompare => SelectedVersion != null;
        public bool CanDelete => _selectedVersions.Count > 0;

        public void SetSelectedVersions(IEnumerable<ProjectVersionItemViewModel> versions)
        {
            // Null entries are dropped and duplicates are removed by reference, since the item
            // class does not override Equals; a null sequence clears the selection and disables
            // delete.
            _selectedVersions = versions?.Where(p => p != null).Distinct().ToList() ?? new List<ProjectVersionItemViewModel>();
            OnPropertyChanged("CanDelete");
        }

        /// <summary>
        /// The owner window becomes the owner of the compare dialog.
        /// </summary>
        public void ShowCompare(RadWindow owner)
        {
            if (!CanCompare)
            {
                return;
            }

            try
            {
                // Compares the chosen version with the config file passed at construction; any
                // exception from the service or from opening the dialog ends in an error popup.
                var result = new ProjectVersioningService().CompareWithCurrent(ProjectFolder, CurrentConfigFile, SelectedVersion.VersionId);
                var compareDialog = new ProjectVersionCompareDialog
                {
                    Owner = owner,
                    DataContext = new ProjectVersionCompareDialogViewModel(result)
                };
                compareDialog.ShowDialog();
            }
            catch (Exception e)
            {
                MessageHandler.SendPopupError("Compare project version", "Error comparing project version: " + e.Message);
            }
        }

        /// <summary>
        /// The confirmation prompt and the service call both act on _selectedVersions, not on
        /// SelectedVersion.
        /// </summary>
        public void DeleteSelectedVersions()
        {
            if (!CanDelete)
            {
                return;
            }

            // Ids are deduplicated without regard to case, so two rows whose ids differ only in
            // case count as one version in the prompt and in the request.
            var versionIds = _selectedVersions.Select(p => p.VersionId).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var confirmation = $"Delete {versionIds.Count} selected project version(s)?" + Environment.NewLine + Environment.NewLine + "This removes the selected backup version folders and removes unreferenced scripting snapshots.";
            // Nothing is deleted unless the user confirms the prompt.
            if (!MessageHandler.SendConfirm("Delete project versions", confirmation))
            {
                return;
            }

            try
            {
                var result = new ProjectVersioningService().DeleteVersions(ProjectFolder, versionIds);
                // Only ids the service reports as deleted leave the list, matched without regard
                // to case; any version it did not delete stays visible.
                var deletedIds = result.DeletedVersionIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
                // ToList takes a snapshot of the matches first, because removing from Versions
                // while enumerating it would throw.
                foreach (var item in Versions.Where(p => deletedIds.Contains(p.VersionId)).ToList())
                {
                    Versions.Remove(item);
                }

                // Selection falls back to the newest remaining row, the same way the constructor
                // sets it.
                SelectedVersion = Versions.FirstOrDefault();
                _selectedVersions = SelectedVersion != null ? new List<ProjectVersionItemViewModel>() { SelectedVersion } : new List<ProjectVersionItemViewModel>();
                StatusMessage = Versions.Count == 0 ? "No project versions found for this project." : $"{Versions.Count} project version(s) found in {Path.Combine(ProjectFolder, "Backup", "ProjectVersions.json")}";
                // _selectedVersions was replaced directly rather than through SetSelectedVersions,
                // so CanDelete has to be raised here.
                OnPropertyChanged("CanDelete");
                // The reported count comes from the service result, so it can be lower than the
                // number requested.
                MessageHandler.SendPopupMessage("Delete project versions", $"{result.DeletedVersionIds.Count} project version(s) deleted.");
            }
            catch (Exception e)
            {
                MessageHandler.SendPopupError("Delete project versions", "Error deleting project versions: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Read-only display wrapper for one version entry; each property reads the entry on every
    /// access and shows a placeholder for blank values.
    /// </summary>
    public class ProjectVersionItemViewModel
    {
        public ProjectVersionItemViewModel(ProjectVersionEntry entry)
        {
            Entry = entry;
        }

        public ProjectVersionEntry Entry { get; }
        public string VersionId => Entry.VersionId;
        public string CreatedAtText => Entry.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss");
        public string CreatedBy => string.IsNullOrWhiteSpace(Entry.CreatedBy) ? "-" : Entry.CreatedBy;
        /// <summary>
        /// A blank build status is shown as "NotBuilt".
        /// </summary>
        public string BuildStatus => string.IsNullOrWhiteSpace(Entry.BuildStatus) ? "NotBuilt" : Entry.BuildStatus;
        public string ConfigFileName => string.IsNullOrWhiteSpace(Entry.ConfigFileName) ? "-" : Entry.ConfigFileName;
        public string ScriptingSnapshotText => string.IsNullOrWhiteSpace(Entry.ScriptingSnapshotId) ? "(none)" : ShortHash(Entry.ScriptingSnapshotId);
        /// <summary>
        /// The content hash is preferred and OcfHash is used only when it is null; an empty content
        /// hash still shows "-".
        /// </summary>
        public string OcfHashText => ShortHash(Entry.OcfContentHash ?? Entry.OcfHash);
        public string ApplicationVersion => string.IsNullOrWhiteSpace(Entry.ApplicationVersion) ? "-" : Entry.ApplicationVersion;
        public string ConfigId => string.IsNullOrWhiteSpace(Entry.ConfigId) ? "-" : Entry.ConfigId;
        public string BuildMessage => string.IsNullOrWhiteSpace(Entry.BuildMessage) ? "No build messages." : Entry.BuildMessage;

        /// <summary>
        /// Blank input gives "-", otherwise at most the first 12 characters, e.g. a 64-character
        /// hex hash shows its first 12, while "abc" stays "abc".
        /// </summary>
        private static string ShortHash(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "-";
            }

            return value.Length > 12 ? value.Substring(0, 12) : value;
        }
    }

    /// <summary>
    /// Turns one compare result into display text; every value is computed in the constructor, so
    /// the dialog never changes after it opens.
    /// </summary>
    public class ProjectVersionCompareDialogViewModel : ViewModelBase
    {
        public ProjectVersionCompareDialogViewModel(ProjectVersionCompareResult result)
        {
            VersionId = result.Entry.VersionId;
            CreatedAtText = result.Entry.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss");
            CreatedBy = string.IsNullOrWhiteSpace(result.Entry.CreatedBy) ? "-" : result.Entry.CreatedBy;
            OcfStatus = result.OcfChanged ? "Changed" : "Same";
            // Shows the version hash and then the current one, e.g. a blank current hash gives
            // "abc123def456 -> -".
            OcfHashText = ShortHash(result.VersionOcfContentHash) + " -> " + ShortHash(result.CurrentOcfContentHash);
            ScriptingStatus = GetScriptingStatus(result);
            ScriptingHashText = ShortHash(result.VersionScriptingHash) + " -> " + ShortHash(result.CurrentScriptingHash);
            AssembliesStatus = result.VersionAssembliesSnapshotFound ? "Snapshot available" : "No assembly snapshot";
            // Both change lists on the result are read without null checks, so the service must
            // return non-null lists.
            OcfChangeSummary = result.OcfComponentChanges.Count == 0 ? "No OCF component differences found." : $"{result.OcfComponentChanges.Count} OCF component difference(s) found.";
            ChangeSummary = result.ScriptingChanges.Count == 0 ? "No scripting file differences found." : $"{result.ScriptingChanges.Count} scripting file difference(s) found.";
            OcfComponentChanges = new System.Collections.ObjectModel.ObservableCollection<ProjectVersionCompareOcfComponentItemViewModel>(result.OcfComponentChanges.Select(p => new ProjectVersionCompareOcfComponentItemViewModel(p)));
            ScriptingChanges = new System.Collections.ObjectModel.ObservableCollection<ProjectVersionCompareFileItemViewModel>(result.ScriptingChanges.Select(p => new ProjectVersionCompareFileItemViewModel(p)));
        }

        public string VersionId { get; }
        public string CreatedAtText { get; }
        public string CreatedBy { get; }
        public string OcfStatus { get; }
        public string OcfHashText { get; }
        public string ScriptingStatus { get; }
        public string ScriptingHashText { get; }
        public string AssembliesStatus { get; }
        public string OcfChangeSummary { get; }
        public string ChangeSummary { get; }
        public System.Collections.ObjectModel.ObservableCollection<ProjectVersionCompareOcfComponentItemViewModel> OcfComponentChanges { get; }
        public System.Collections.ObjectModel.ObservableCollection<ProjectVersionCompareFileItemViewModel> ScriptingChanges { get; }

        /// <summary>
        /// A version that records a scripting hash but has no snapshot folder is reported as
        /// missing instead of compared; a version with no scripting hash falls through to the
        /// changed or same flag.
        /// </summary>
        private static string GetScriptingStatus(ProjectVersionCompareResult result)
        {
            if (!result.VersionScriptingSnapshotFound && !string.IsNullOrWhiteSpace(result.VersionScriptingHash))
            {
                return "Snapshot folder missing";
            }

            return result.ScriptingChanged ? "Changed" : "Same";
        }

        private static string ShortHash(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "-";
            }

            return value.Length > 12 ? value.Substring(0, 12) : value;
        }
    }

    /// <summary>
    /// Flattens one OCF component change into display strings.
    /// </summary>
    public class ProjectVersionCompareOcfComponentItemViewModel
    {
        public ProjectVersionCompareOcfComponentItemViewModel(ProjectVersionOcfComponentChange change)
        {
            Category = change.Category;
            Collection = change.Collection;
            ComponentName = change.ComponentName;
            ChangeType = FormatChangeType(change.ChangeType);
        }

        public string Category { get; }
        public string Collection { get; }
        public string ComponentName { get; }
        public string ChangeType { get; }

        /// <summary>
        /// Known change types are reworded from the current project's point of view; any other
        /// value, null included, passes through unchanged.
        /// </summary>
        private static string FormatChangeType(string changeType)
        {
            return changeType switch
            {
                "Added" => "Added in current",
                "Removed" => "Removed from current",
                "Modified" => "Modified",
                _ => changeType
            };
        }
    }

    /// <summary>
    /// Display row for one scripting file change, with shortened hashes and formatted sizes.
    /// </summary>
    public class ProjectVersionCompareFileItemViewModel
    {
        public ProjectVersionCompareFileItemViewModel(ProjectVersionFileChange change)
        {
            RelativePath = change.RelativePath;
            ChangeType = change.ChangeType switch
            {
                "Added" => "Added in current",
                "Removed" => "Removed from current",
                "Modified" => "Modified",
                _ => change.ChangeType
            };
            SnapshotHash = ShortHash(change.SnapshotHash);
            CurrentHash = ShortHash(change.CurrentHash);
            SnapshotSize = FormatSize(change.SnapshotSize);
            CurrentSize = FormatSize(change.CurrentSize);
        }

        public string RelativePath { get; }
        public string ChangeType { get; }
        public string SnapshotHash { get; }
        public string CurrentHash { get; }
        public string SnapshotSize { get; }
        public string CurrentSize { get; }

        private static string ShortHash(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "-";
            }

            return value.Length > 12 ? value.Substring(0, 12) : value;
        }

        private static string FormatSize(long? value)
        {
            // N0 inserts the current culture's group separators and drops decimals, e.g. 1234567
            // becomes "1,234,567 bytes" in an English culture; a missing size shows "-".
            return value.HasValue ? $"{value.Value:N0} bytes" : "-";
        }
    }
}
