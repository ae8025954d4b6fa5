using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;

namespace Brateria.Enterprise.Scripting.ProjectVersioning
{
    /// <summary>The build status a saved project version records (by name) beside its scripts.</summary>
    public enum ProjectVersionBuildStatus
    {
        NotBuilt,
        Succeeded,
        Failed
    }

    //---------------------------------------------------------------------
    // Shared class: ProjectVersionRequest
    //---------------------------------------------------------------------
    /// <summary>
    /// Describes the explicit inputs for creating a project version snapshot.
    /// </summary>
    public sealed class ProjectVersionRequest
    {
        /// <summary>
        /// Gets or sets the project folder containing app.ocf.
        /// </summary>
        public string ProjectFolder { get; set; }

        /// <summary>
        /// Gets or sets the app.ocf file path.
        /// </summary>
        public string ConfigFile { get; set; }

        /// <summary>
        /// Gets or sets the optional configuration id from the editor.
        /// </summary>
        public string ConfigId { get; set; }

        /// <summary>
        /// Gets or sets the optional build status to store.
        /// </summary>
        public string BuildStatus { get; set; } = "NotBuilt";

        /// <summary>
        /// Gets or sets the optional build message.
        /// </summary>
        public string BuildMessage { get; set; }

        /// <summary>
        /// Gets or sets the optional application version to store.
        /// </summary>
        public string ApplicationVersion { get; set; }

        /// <summary>
        /// Gets or sets the creation timestamp.
        /// </summary>
        public DateTime? CreatedAt { get; set; }

        /// <summary>
        /// Gets or sets the user name. Defaults to Environment.UserName.
        /// </summary>
        public string UserName { get; set; } = Environment.UserName;
    }

    //---------------------------------------------------------------------
    // Shared class: ProjectVersionResult
    //---------------------------------------------------------------------
    /// <summary>
    /// Describes the result of a create operation.
    /// </summary>
    public sealed class ProjectVersionResult
    {
        /// <summary>
        /// Gets or sets a value indicating whether a new version was created.
        /// </summary>
        public bool Created { get; set; }

        /// <summary>
        /// Gets or sets the version entry.
        /// </summary>
        public ProjectVersionEntry Entry { get; set; }
    }

    //---------------------------------------------------------------------
    // Shared class: ProjectVersionRestoreResult
    //---------------------------------------------------------------------
    /// <summary>
    /// Describes the result of a restore operation.
    /// </summary>
    public sealed class ProjectVersionRestoreResult
    {
        /// <summary>
        /// Gets or sets the version entry that was restored.
        /// </summary>
        public ProjectVersionEntry Entry { get; set; }

        /// <summary>
        /// Gets or sets the restored app.ocf path.
        /// </summary>
        public string ConfigFile { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether scripting files were restored.
        /// </summary>
        public bool ScriptingRestored { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether assemblies were restored.
        /// </summary>
        public bool AssembliesRestored { get; set; }
    }

    //---------------------------------------------------------------------
    // Shared class: ProjectVersionCompareResult
    //---------------------------------------------------------------------
    /// <summary>
    /// Describes the comparison between the current project and one version.
    /// </summary>
    public sealed class ProjectVersionCompareResult
    {
        /// <summary>
        /// Gets or sets the version entry.
        /// </summary>
        public ProjectVersionEntry Entry { get; set; }

        /// <summary>
        /// Gets or sets the current app.ocf path.
        /// </summary>
        public string CurrentConfigFile { get; set; }

        /// <summary>
        /// Gets or sets the current normalized app.ocf content hash.
        /// </summary>
        public string CurrentOcfContentHash { get; set; }

        /// <summary>
        /// Gets or sets the stored normalized app.ocf content hash.
        /// </summary>
        public string VersionOcfContentHash { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the normalized app.ocf content changed.
        /// </summary>
        public bool OcfChanged { get; set; }

        /// <summary>
        /// Gets or sets detailed component changes written to app.ocf.
        /// </summary>
        public List<ProjectVersionOcfComponentChange> OcfComponentChanges { get; set; } = new List<ProjectVersionOcfComponentChange>();

        /// <summary>
        /// Gets or sets the current scripting hash.
        /// </summary>
        public string CurrentScriptingHash { get; set; }

        /// <summary>
        /// Gets or sets the stored scripting hash.
        /// </summary>
        public string VersionScriptingHash { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether scripting changed.
        /// </summary>
        public bool ScriptingChanged { get; set; }

        /// <summary>
        /// Gets or sets the scripting file changes.
        /// </summary>
        public List<ProjectVersionFileChange> ScriptingChanges { get; set; } = new List<ProjectVersionFileChange>();

        /// <summary>
        /// Gets or sets a value indicating whether the version scripting snapshot was found.
        /// </summary>
        public bool VersionScriptingSnapshotFound { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the version assembly snapshot was found.
        /// </summary>
        public bool VersionAssembliesSnapshotFound { get; set; }
    }

    //---------------------------------------------------------------------
    // Shared class: ProjectVersionOcfComponentChange
    //---------------------------------------------------------------------
    /// <summary>
    /// Describes a detailed component-level difference in app.ocf.
    /// </summary>
    public sealed class ProjectVersionOcfComponentChange
    {
        /// <summary>
        /// Gets or sets the OCF category, for example Query.
        /// </summary>
        public string Category { get; set; }

        /// <summary>
        /// Gets or sets the OCF collection, for example Queries.
        /// </summary>
        public string Collection { get; set; }

        /// <summary>
        /// Gets or sets the component name.
        /// </summary>
        public string ComponentName { get; set; }

        /// <summary>
        /// Gets or sets the change type: Added, Removed, or Modified.
        /// </summary>
        public string ChangeType { get; set; }
    }

    //---------------------------------------------------------------------
    // Shared class: ProjectVersionFileChange
    //---------------------------------------------------------------------
    /// <summary>
    /// Describes a file-level difference in scripting.
    /// </summary>
    public sealed class ProjectVersionFileChange
    {
        /// <summary>
        /// Gets or sets the relative path inside scripting.
        /// Example: DataScripting\DataScripting.cs
        /// </summary>
        public string RelativePath { get; set; }

        /// <summary>
        /// Gets or sets the change type: Added, Removed, or Modified.
        /// </summary>
        public string ChangeType { get; set; }

        /// <summary>
        /// Gets or sets the hash stored in the version.
        /// </summary>
        public string SnapshotHash { get; set; }

        /// <summary>
        /// Gets or sets the current file hash.
        /// </summary>
        public string CurrentHash { get; set; }

        /// <summary>
        /// Gets or sets the file size stored in the version.
        /// </summary>
        public long? SnapshotSize { get; set; }

        /// <summary>
        /// Gets or sets the current file size.
        /// </summary>
        public long? CurrentSize { get; set; }
    }
    //---------------------------------------------------------------------
// Shared class: ProjectVersionIndex
//---------------------------------------------------------------------
    /// <summary>
    /// Central index of all version entries for one project.
    /// </summary>
    public sealed class ProjectVersionIndex
    {
        /// <summary>
        /// Gets or sets the schema version of this index format.
        /// </summary>
        public int SchemaVersion { get; set; } = 1;

        /// <summary>
        /// Gets or sets the project name.
        /// </summary>
        public string ProjectName { get; set; }

        /// <summary>
        /// Gets or sets the project folder path.
        /// </summary>
        public string ProjectPath { get; set; }

        /// <summary>
        /// Gets or sets indexed versions.
        /// </summary>
        public List<ProjectVersionEntry> Versions { get; set; } = new List<ProjectVersionEntry>();
    }

    //---------------------------------------------------------------------
    // Shared class: ProjectVersionEntry
    //---------------------------------------------------------------------
    /// <summary>
    /// Describes one version snapshot entry.
    /// </summary>
    public sealed class ProjectVersionEntry
    {
        /// <summary>
        /// Gets or sets the version id.
        /// </summary>
        public string VersionId { get; set; }

        /// <summary>
        /// Gets or sets the creation timestamp.
        /// </summary>
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Gets or sets the user name.
        /// </summary>
        public string CreatedBy { get; set; }

        /// <summary>
        /// Gets or sets the optional configuration id.
        /// </summary>
        public string ConfigId { get; set; }

        /// <summary>
        /// Gets or sets the optional config file name.
        /// </summary>
        public string ConfigFileName { get; set; }

        /// <summary>
        /// Gets or sets the relative path to the app.ocf backup inside the version folder.
        /// </summary>
        public string ConfigRelativePath { get; set; }

        /// <summary>
        /// Gets or sets the relative path to the app.ocf backup inside the version folder.
        /// </summary>
        public string OcfBackupRelativePath { get; set; }

        /// <summary>
        /// Gets or sets the hash of the raw app.ocf file.
        /// </summary>
        public string OcfHash { get; set; }

        /// <summary>
        /// Gets or sets the hash of the normalized app.ocf project content.
        /// </summary>
        public string OcfContentHash { get; set; }

        /// <summary>
        /// Gets or sets the optional scripting snapshot id.
        /// </summary>
        public string ScriptingSnapshotId { get; set; }

        /// <summary>
        /// Gets or sets the related scripting hash.
        /// </summary>
        public string ScriptingHash { get; set; }

        /// <summary>
        /// Gets or sets the relative path to the scripting snapshot.
        /// </summary>
        public string ScriptingSnapshotRelativePath { get; set; }

        /// <summary>
        /// Gets or sets the build status.
        /// </summary>
        public string BuildStatus { get; set; }

        /// <summary>
        /// Gets or sets the optional build message.
        /// </summary>
        public string BuildMessage { get; set; }

        /// <summary>
        /// Gets or sets the optional application version.
        /// </summary>
        public string ApplicationVersion { get; set; }
    }

    //---------------------------------------------------------------------
    // Shared class: ProjectVersionRestoreManifest
    //---------------------------------------------------------------------
    /// <summary>
    /// Describes restore details for logging and diagnostics.
    /// </summary>
    public sealed class ProjectVersionRestoreManifest
    {
        /// <summary>
        /// Gets or sets the schema version.
        /// </summary>
        public int SchemaVersion { get; set; } = 1;

        /// <summary>
        /// Gets or sets the project name.
        /// </summary>
        public string ProjectName { get; set; }

        /// <summary>
        /// Gets or sets the project path.
        /// </summary>
        public string ProjectPath { get; set; }

        /// <summary>
        /// Gets or sets the restored version metadata.
        /// </summary>
        public ProjectVersionEntry Version { get; set; }

        /// <summary>
        /// Gets or sets the restored config source path.
        /// </summary>
        public string ConfigRestoreSource { get; set; }

        /// <summary>
        /// Gets or sets the target config path.
        /// </summary>
        public string ConfigRestoreTarget { get; set; }

        /// <summary>
        /// Gets or sets the restored scripting source path.
        /// </summary>
        public string ScriptingRestoreSource { get; set; }

        /// <summary>
        /// Gets or sets the target scripting path.
        /// </summary>
        public string ScriptingRestoreTarget { get; set; }

        /// <summary>
        /// Gets or sets the restored assemblies source path.
        /// </summary>
        public string AssembliesRestoreSource { get; set; }

        /// <summary>
        /// Gets or sets the target assemblies path.
        /// </summary>
        public string AssembliesRestoreTarget { get; set; }
    }
    //---------------------------------------------------------------------
    // Shared class: ProjectVersionDeleteResult
    //---------------------------------------------------------------------
    /// <summary>
    /// Describes which project versions and scripting snapshots were removed.
    /// </summary>
    public sealed class ProjectVersionDeleteResult
    {
        /// <summary>
        /// Gets version ids that were removed.
        /// </summary>
        public List<string> DeletedVersionIds { get; set; } = new List<string>();

        /// <summary>
        /// Gets scripting snapshot ids that were removed.
        /// </summary>
        public List<string> DeletedScriptingSnapshotIds { get; set; } = new List<string>();
    }
}
