/*
 * Keeps versioned backups of a project's configuration file and its Scripting and Assemblies
 * folders inside the project's Backup folder, tracked by a JSON index. SaveVersion hashes the
 * configuration after XML normalization and hashes the Scripting tree. If nothing changed it
 * returns the newest entry; otherwise it copies the configuration into a new version folder,
 * copies scripting into a snapshot folder shared by every version with the same scripting hash,
 * writes restore files, and appends the entry to the index last. DeleteVersions, RestoreVersion
 * and CompareWithCurrent read the same index through LoadIndex and find snapshots with
 * GetScriptingSnapshotRelativePath, so entries without a stored snapshot path still resolve
 * through their hash. Hashing, copying and file comparison share the same exclusion sets, and
 * EnsurePathInside throws InvalidOperationException wherever a checked path leaves its root.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml;

namespace Brateria.Enterprise.Scripting.ProjectVersioning;

/// <summary>
/// Handles versioned snapshots below the project's Backup folder.
/// 
/// Folder layout:
/// Project
/// └── Backup
///     ├── ProjectVersions.json
///     ├── Versions
///     │   └── &lt;versionId&gt;
///     │       ├── &lt;configuration file&gt;
///     │       ├── restore-manifest.json
///     │       └── RESTORE.txt
///     └── ScriptingSnapshots
///         └── &lt;scripting hash&gt;
///             ├── Scripting
///             └── Assemblies
/// </summary>
public sealed class ProjectVersioningService
{
    /// <summary>
    /// Creates a version unless the newest index entry already has the same normalized
    /// configuration hash, scripting hash and build status, compared case-insensitively. In that
    /// case it returns that entry with Created false, and nothing is written beyond the Backup
    /// folders. Only the last entry is checked, so returning to a state that matches an older
    /// version still creates a new one. The index is saved after the config copy, snapshot and
    /// restore files, so an exception in those steps leaves the index as it was.
    /// </summary>
    public ProjectVersionResult SaveVersion(ProjectVersionRequest request)
    {
        // Besides checking, this fills request.ProjectFolder from the config file's directory when
        // it is blank, so the caller's request object is changed and the next lines rely on it
        // being set.
        ValidateSaveRequest(request);

        // Full paths make the relative paths stored in the entry and in the restore manifest
        // independent of the caller's current directory.
        var projectFolder = Path.GetFullPath(request.ProjectFolder);
        var configFile    = Path.GetFullPath(request.ConfigFile);
        var backupFolder  = Path.Combine(projectFolder, BackupFolderName);
        var versionsFolder = Path.Combine(backupFolder, VersionsFolderName);
        var scriptingSnapshotsFolder = Path.Combine(backupFolder, ScriptingSnapshotsFolderName); 
        Directory.CreateDirectory(backupFolder);
        Directory.CreateDirectory(versionsFolder);
        Directory.CreateDirectory(scriptingSnapshotsFolder); 

        var index = LoadIndex(projectFolder);
        // ProjectName and ProjectPath are rewritten on every save, so a moved or renamed project
        // folder updates them in the index.
        index.ProjectName = new DirectoryInfo(projectFolder).Name;
        index.ProjectPath = projectFolder;

        // ocfHash is the raw byte hash and is stored in the entry but not compared here;
        // ocfContentHash, which ignores whitespace nodes and the normalized attributes and
        // elements, drives change detection.
        var ocfHash   = ComputeFileHash(configFile);
        var ocfContentHash = ComputeOcfContentHash(configFile);
        // Empty when the project has no Scripting folder or no versioned files in it; an empty
        // hash means no snapshot is written and the entry's snapshot path stays empty.
        var scriptingHash = ComputeScriptingHash(projectFolder);
        // A blank status is recorded as NotBuilt, so a request without a status compares equal to
        // an entry saved as NotBuilt.
        var buildStatus = string.IsNullOrWhiteSpace(request.BuildStatus) ? "NotBuilt" : request.BuildStatus;

        // Avoid creating a new version when the configuration content, scripting and build status are unchanged.
        var latest = index.Versions.LastOrDefault();
        // A latest entry with a null OcfContentHash never equals the computed hash, which is never
        // null, so such an entry never suppresses a save.
        if (latest != null
            && string.Equals(latest.OcfContentHash, ocfContentHash, StringComparison.OrdinalIgnoreCase)
            && string.Equals(latest.ScriptingHash ?? string.Empty, scriptingHash, StringComparison.OrdinalIgnoreCase)
            && string.Equals(latest.BuildStatus ?? string.Empty, buildStatus, StringComparison.OrdinalIgnoreCase))
        {
            return new ProjectVersionResult
            {
                Created = false,
                Entry   = latest
            };
        }

        // DateTime.Now is local time, and the same value feeds both the version id and the
        // CreatedAt stored in the index.
        var createdAt = request.CreatedAt ?? DateTime.Now;

        // The version id is time-based.
        var versionId = CreateVersionId(
            versionsFolder: versionsFolder,
            createdAt: createdAt,
            ocfContentHash: ocfContentHash,
            scriptingHash: scriptingHash);

        var versionFolder = Path.Combine(versionsFolder, versionId);
        var ocfBackupFile = Path.Combine(versionFolder, Path.GetFileName(configFile));

        // Scripting backups are stored once per scripting hash and referenced by versions.
        var scriptingSnapshotRelativePath = string.IsNullOrEmpty(scriptingHash)
            ? string.Empty
            : Path.Combine(ScriptingSnapshotsFolderName, scriptingHash);

        // Two saves with identical scripting point at the same ScriptingSnapshots/<hash> folder,
        // which is why DeleteVersions checks for other references before removing one.
        var scriptingSnapshotFolder = string.IsNullOrEmpty(scriptingHash)
            ? string.Empty
            : Path.Combine(backupFolder, scriptingSnapshotRelativePath);

        Directory.CreateDirectory(versionFolder);
        // Overwrite is allowed, but CreateVersionId picked a folder name that did not exist, so no
        // earlier backup is replaced.
        File.Copy(configFile, ocfBackupFile, true);

        if (!string.IsNullOrEmpty(scriptingHash))
        {
            // An existing snapshot folder for this hash is kept rather than rewritten, since equal
            // hashes mean equal versioned files.
            EnsureScriptingSnapshot(
                projectFolder,
                scriptingSnapshotFolder);
        }

        // ConfigRelativePath is relative to the project folder and OcfBackupRelativePath to the
        // Backup folder; every reader must combine each with that same root.
        var entry = new ProjectVersionEntry
        {
            VersionId = versionId,
            CreatedAt                     = createdAt,
            CreatedBy                     = string.IsNullOrWhiteSpace(request.UserName)
                ? Environment.UserName
                : request.UserName,
            ConfigId                      = request.ConfigId,
            ConfigFileName                = Path.GetFileName(configFile),
            ConfigRelativePath            = GetRelativePath(projectFolder, configFile),
            OcfBackupRelativePath         = GetRelativePath(backupFolder, ocfBackupFile),
            OcfHash                       = ocfHash,
            OcfContentHash = ocfContentHash,
            ScriptingSnapshotId           = scriptingHash, // Backward compatibility.
            ScriptingHash = scriptingHash,
            ScriptingSnapshotRelativePath = scriptingSnapshotRelativePath,
            BuildStatus                   = buildStatus,
            BuildMessage                  = request.BuildMessage,
            ApplicationVersion            = request.ApplicationVersion
        };


        // ResolveProjectRelativePath inside this call throws InvalidOperationException when the
        // config file lies outside the project folder, which ends the save before the index is
        // touched.
        WriteRestoreFiles(
            projectFolder: projectFolder,
            backupFolder: backupFolder,
            versionFolder: versionFolder,
            entry: entry);

        

        // Entries are appended in save order, and the duplicate check above relies on the last
        // element being the newest.
        index.Versions.Add(entry);
        SaveIndex(projectFolder, index);

        return new ProjectVersionResult
        {
            Created = true,
            Entry   = entry
        };
    }

    /// <summary>
    /// Returns a new empty index named after the folder when the index file is missing or its JSON
    /// is the literal null; malformed JSON throws from JsonSerializer and is not caught here.
    /// </summary>
    public ProjectVersionIndex LoadIndex(string projectFolder)
    {
        var fullProjectFolder = Path.GetFullPath(projectFolder);
        var indexFile = GetIndexFile(fullProjectFolder);

        if (!File.Exists(indexFile))
        {
            return new ProjectVersionIndex
            {
                ProjectName = new DirectoryInfo(fullProjectFolder).Name,
                ProjectPath = fullProjectFolder
            };
        }

        var json  = File.ReadAllText(indexFile, Encoding.UTF8);
        var index = JsonSerializer.Deserialize<ProjectVersionIndex>(json, _jsonOptions);

        if (index == null)
        {
            return new ProjectVersionIndex
            {
                ProjectName = new DirectoryInfo(fullProjectFolder).Name,
                ProjectPath = fullProjectFolder
            };
        }

        // An index file whose Versions is null still gives callers an empty list they can
        // enumerate and add to.
        index.Versions ??= new List<ProjectVersionEntry>();

        return index;
    }

    /// <summary>
    /// Removes index entries whose ids match case-insensitively, deletes their version folders,
    /// then deletes scripting snapshots that no remaining entry references. Blank ids are ignored;
    /// when no requested id matches an entry, nothing is written and an empty result is returned.
    /// </summary>
    public ProjectVersionDeleteResult DeleteVersions(string projectFolder, IEnumerable<string> versionIds)
    {
        if (string.IsNullOrWhiteSpace(projectFolder))
        {
            throw new ArgumentException("A project folder is required.", nameof(projectFolder));
        }

        if (versionIds is null)
        {
            throw new ArgumentNullException(nameof(versionIds));
        }

        var fullProjectFolder = Path.GetFullPath(projectFolder);

        if (!Directory.Exists(fullProjectFolder))
        {
            throw new DirectoryNotFoundException($"The project folder '{fullProjectFolder}' does not exist.");
        }

        // Ids such as "v1" and "V1" collapse into one request, and whitespace-only ids are dropped
        // before matching.
        var requestedIds = versionIds
            .Where(static id => !string.IsNullOrWhiteSpace(id))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        if (requestedIds.Count == 0)
        {
            return new ProjectVersionDeleteResult();
        }

        var backupFolder = Path.Combine(fullProjectFolder, BackupFolderName);
        EnsurePathInside(fullProjectFolder, backupFolder);

        var index = LoadIndex(fullProjectFolder);
        var entriesToDelete = index.Versions
            .Where(entry => requestedIds.Contains(entry.VersionId))
            .ToList();

        if (entriesToDelete.Count == 0)
        {
            return new ProjectVersionDeleteResult();
        }

        // Persist the updated index before removing folders.
        index.Versions = index.Versions
            .Where(entry => !requestedIds.Contains(entry.VersionId))
            .ToList();
        // If a folder deletion below throws, the saved index already omits the entry, so at worst
        // a folder remains without an entry pointing to it.
        SaveIndex(fullProjectFolder, index);

        var deletedVersionIds = new List<string>();

        foreach (var entry in entriesToDelete)
        {
            var versionFolder = Path.Combine(backupFolder, VersionsFolderName, entry.VersionId);
            // An id read from the index that resolves outside Backup, for example one containing
            // "..", makes this throw before anything is deleted.
            EnsurePathInside(backupFolder, versionFolder);

            if (Directory.Exists(versionFolder))
            {
                Directory.Delete(versionFolder, recursive: true);
            }

            // The id is reported even when its folder was already gone, so the result lists every
            // entry removed from the index.
            deletedVersionIds.Add(entry.VersionId);
        }

        // Versions can reuse the same scripting snapshot, so only delete snapshots that are no longer referenced.
        var remainingSnapshotPaths = index.Versions
            .Select(entry => GetScriptingSnapshotRelativePath(entry, entry.ScriptingHash ?? entry.ScriptingSnapshotId ?? string.Empty))
            .Where(static path => !string.IsNullOrWhiteSpace(path))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var deletedScriptingSnapshotIds = new List<string>();

        // Paths resolve the same way as for the surviving entries: stored path first, then
        // ScriptingHash, then ScriptingSnapshotId. If versions A and B share
        // ScriptingSnapshots/abc while C still uses it, the folder is skipped; once C is deleted
        // too, the folder is removed.
        foreach (var snapshotPath in entriesToDelete
                     .Select(entry => GetScriptingSnapshotRelativePath(
                         entry,
                         entry.ScriptingHash ?? entry.ScriptingSnapshotId ?? string.Empty))
                     .Where(static path => !string.IsNullOrWhiteSpace(path))
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (remainingSnapshotPaths.Contains(snapshotPath))
            {
                continue;
            }

            var snapshotFolder = Path.Combine(backupFolder, snapshotPath);
            EnsurePathInside(backupFolder, snapshotFolder);

            if (Directory.Exists(snapshotFolder))
            {
                Directory.Delete(snapshotFolder, recursive: true);
            }

            // Only the last path segment, the hash-named folder, is reported as the snapshot id.
            deletedScriptingSnapshotIds.Add(Path.GetFileName(snapshotPath));
        }

        return new ProjectVersionDeleteResult
        {
            DeletedVersionIds = deletedVersionIds,
            DeletedScriptingSnapshotIds = deletedScriptingSnapshotIds,
        };
    }

    /// <summary>
    /// Copies the backed-up configuration over the file at its recorded project-relative location,
    /// then replaces the Scripting and Assemblies folders from the linked snapshot where the
    /// snapshot has them. An unknown version id throws InvalidOperationException and a missing
    /// backup file throws FileNotFoundException, both before anything in the project changes.
    /// </summary>
    public ProjectVersionRestoreResult RestoreVersion(string projectFolder, string versionId)
    {
        var fullProjectFolder = Path.GetFullPath(projectFolder);
        var backupFolder      = Path.Combine(fullProjectFolder, BackupFolderName);
        EnsurePathInside(fullProjectFolder, backupFolder);

        var index = LoadIndex(fullProjectFolder);
        var entry = index.Versions
                        .FirstOrDefault(candidate => candidate.VersionId.Equals(versionId,
                            StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidOperationException($"Project version '{versionId}' was not found.");


        var versionedConfigFile = Path.Combine(backupFolder, entry.OcfBackupRelativePath);

        if (!File.Exists(versionedConfigFile))
        {
            throw new FileNotFoundException("The versioned configuration file could not be found.", versionedConfigFile);
        }

        // Throws InvalidOperationException when the stored relative path resolves outside the
        // project, in which case nothing is copied.
        var restoredConfigFile = ResolveProjectRelativePath(fullProjectFolder, entry.ConfigRelativePath);
        // Recreates the configuration's subfolder when it no longer exists in the project.
        Directory.CreateDirectory(Path.GetDirectoryName(restoredConfigFile)!);
        File.Copy(versionedConfigFile, restoredConfigFile, true);

        // The stored ScriptingSnapshotRelativePath is used, falling back to the hash for older entries. A
        // folder is restored only when the snapshot contains it; otherwise the current folder
        // stays and the flag is false.
        var scriptingRestored   = RestoreSnapshotFolder(fullProjectFolder, backupFolder, entry, "Scripting");
        // The two folders are handled on their own, so a snapshot saved while the project had no
        // Assemblies folder restores Scripting only.
        var assembliesRestored  = RestoreSnapshotFolder(fullProjectFolder, backupFolder, entry, "Assemblies");  

        return new ProjectVersionRestoreResult
        {
            Entry              = entry,
            ConfigFile         = restoredConfigFile,
            ScriptingRestored  = scriptingRestored,
            AssembliesRestored = assembliesRestored
        };
    }

    /// <summary>
    /// Reports how the current configuration file and Scripting folder differ from a stored
    /// version: whole-file flags from the normalized hashes, plus lists of component and file
    /// changes. Nothing is written, and the current scripting hash is recomputed from disk on each
    /// call.
    /// </summary>
    public ProjectVersionCompareResult CompareWithCurrent(string projectFolder, string currentConfigFile, string versionId)
    {
        if (string.IsNullOrWhiteSpace(projectFolder))
        {
            throw new ArgumentException("A project folder is required.", nameof(projectFolder));
        }

        if (string.IsNullOrWhiteSpace(currentConfigFile))
        {
            throw new ArgumentException("A current configuration file is required.", nameof(currentConfigFile));
        }

        var fullProjectFolder = Path.GetFullPath(projectFolder);

        if (!Directory.Exists(fullProjectFolder))
        {
            throw new DirectoryNotFoundException($"The project folder '{fullProjectFolder}' does not exist.");
        }

        var fullCurrentConfigFile = Path.GetFullPath(currentConfigFile);
        EnsurePathInside(fullProjectFolder, fullCurrentConfigFile);

        if (!File.Exists(fullCurrentConfigFile))
        {
            throw new FileNotFoundException("The current configuration file could not be found.", fullCurrentConfigFile);
        }

        var backupFolder = Path.Combine(fullProjectFolder, BackupFolderName);
        EnsurePathInside(fullProjectFolder, backupFolder);

        var index = LoadIndex(fullProjectFolder);
        var entry = index.Versions.FirstOrDefault(candidate =>
                        candidate.VersionId.Equals(versionId, StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidOperationException($"Project version '{versionId}' was not found.");

        // A null OcfBackupRelativePath yields the Backup folder itself, which passes the
        // containment check and then fails File.Exists, so the version side is treated as missing.
        var versionedConfigFile = Path.Combine(backupFolder, entry.OcfBackupRelativePath ?? string.Empty);
        EnsurePathInside(backupFolder, versionedConfigFile);

        var currentOcfContentHash = ComputeOcfContentHash(fullCurrentConfigFile);
        // Entries without a stored content hash get one computed from the backup file; if that
        // file is gone as well, the empty string makes OcfChanged true for any current file.
        var versionOcfContentHash = !string.IsNullOrWhiteSpace(entry.OcfContentHash)
            ? entry.OcfContentHash
            : (File.Exists(versionedConfigFile) ? ComputeOcfContentHash(versionedConfigFile) : string.Empty);

        // Either hash is empty when its side has no versioned scripting files, so two empty trees
        // report ScriptingChanged as false.
        var versionScriptingHash = entry.ScriptingHash ?? entry.ScriptingSnapshotId ?? string.Empty;
        var currentScriptingHash = ComputeScriptingHash(fullProjectFolder);

        var scriptingSnapshotRelativePath = GetScriptingSnapshotRelativePath(entry, versionScriptingHash);
        var versionScriptingFolder = string.IsNullOrWhiteSpace(scriptingSnapshotRelativePath)
            ? string.Empty
            : Path.Combine(backupFolder, scriptingSnapshotRelativePath, "Scripting");

        var versionAssembliesFolder = string.IsNullOrWhiteSpace(scriptingSnapshotRelativePath)
            ? string.Empty
            : Path.Combine(backupFolder, scriptingSnapshotRelativePath, "Assemblies");

        if (!string.IsNullOrWhiteSpace(versionScriptingFolder))
        {
            EnsurePathInside(backupFolder, versionScriptingFolder);
        }

        if (!string.IsNullOrWhiteSpace(versionAssembliesFolder))
        {
            EnsurePathInside(backupFolder, versionAssembliesFolder);
        }

        // A blank or missing snapshot folder gives an empty map, so every current scripting file
        // is then reported as Added.
        var snapshotFiles = CreateVersionedFileMap(versionScriptingFolder);
        var currentFiles  = CreateVersionedFileMap(Path.Combine(fullProjectFolder, "Scripting"));
        var scriptingChanges = CompareFileMaps(snapshotFiles, currentFiles);
        // Returns no component changes when either config file is missing, even though OcfChanged
        // can still be true.
        var ocfComponentChanges = CompareOcfComponents(versionedConfigFile, fullCurrentConfigFile);

        return new ProjectVersionCompareResult
        {
            Entry                          = entry,
            CurrentConfigFile              = fullCurrentConfigFile,
            CurrentOcfContentHash          = currentOcfContentHash,
            VersionOcfContentHash          = versionOcfContentHash,
            OcfChanged                     = !string.Equals(versionOcfContentHash, currentOcfContentHash, StringComparison.OrdinalIgnoreCase),
            CurrentScriptingHash           = currentScriptingHash,
            VersionScriptingHash           = versionScriptingHash,
            ScriptingChanged               = !string.Equals(versionScriptingHash, currentScriptingHash, StringComparison.OrdinalIgnoreCase),
            VersionScriptingSnapshotFound  = Directory.Exists(versionScriptingFolder),
            VersionAssembliesSnapshotFound = Directory.Exists(versionAssembliesFolder),
            OcfComponentChanges            = ocfComponentChanges,
            ScriptingChanges               = scriptingChanges
        };
    }

    /// <summary>
    /// Hashes the Scripting folder as one SHA-256 over each versioned file's relative path and
    /// contents in path order, returning lowercase hex or the empty string when there is nothing to
    /// hash. Timestamps are not part of the hash. Because paths are uppercased and separators
    /// become '/', a rename that only changes letter case gives the same value, and so does the
    /// same tree on another platform.
    /// </summary>
    public string ComputeScriptingHash(string projectFolder)
    {
        var scriptingFolder = Path.Combine(projectFolder, "Scripting");

        if (!Directory.Exists(scriptingFolder))
        {
            return string.Empty;
        }

        // Sorting by relative path, ignoring case, makes the byte stream, and so the hash,
        // independent of the order in which the file system lists entries.
        var files = EnumerateVersionedFiles(scriptingFolder)
            .OrderBy(path => GetRelativePath(scriptingFolder, path), StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (files.Count == 0)
        {
            return string.Empty;
        }

        using var sha256 = SHA256.Create();

        foreach (var file in files)
        {
            var relativePath = GetRelativePath(scriptingFolder, file)
                .Replace('\\', '/')
                .ToUpperInvariant();

            var pathBytes = Encoding.UTF8.GetBytes(relativePath);
            sha256.TransformBlock(pathBytes, 0, pathBytes.Length, null, 0);
            // A zero byte after the path and after the contents marks each boundary, so path "ab"
            // with content "c" hashes differently from path "a" with content "bc".
            sha256.TransformBlock(new byte[] { 0 }, 0, 1, null, 0);

            // Each file is read whole into memory, one at a time.
            var contentBytes = File.ReadAllBytes(file);
            sha256.TransformBlock(contentBytes, 0, contentBytes.Length, null, 0);
            sha256.TransformBlock(new byte[] { 0 }, 0, 1, null, 0);
        }

        // The final block must be processed before Hash can be read.
        sha256.TransformFinalBlock(Array.Empty<byte>(), 0, 0);

        return Convert.ToHexString(sha256.Hash!).ToLowerInvariant();
    }

    /// <summary>
    /// Returns a SHA-256 of the configuration after parsing drops whitespace-only nodes and
    /// NormalizeOcfXml strips the listed attributes and element content, so reformatting or
    /// changing only those values keeps the hash. Text that is not well-formed XML is hashed as raw
    /// text with CRLF turned into LF, so line-ending differences still do not count.
    /// </summary>
    public string ComputeOcfContentHash(string configFile)
    {
        var fileText = File.ReadAllText(configFile, Encoding.UTF8);

        try
        {
            var xml = new XmlDocument { PreserveWhitespace = false };
            xml.LoadXml(fileText);
            NormalizeOcfXml(xml);

            return ComputeTextHash(xml.OuterXml.Replace("\r\n", "\n", StringComparison.Ordinal));
        }
        catch (XmlException)
        {
            return ComputeTextHash(fileText.Replace("\r\n", "\n", StringComparison.Ordinal));
        }
    }

    // ------------------------------------------------------------
    // PRIVATE
    // ------------------------------------------------------------

    private static void ValidateSaveRequest(ProjectVersionRequest request)
    {
        // An existing config file whose path has no directory part leaves ProjectFolder empty and
        // ends in ArgumentException below, and a project folder that does not exist throws
        // DirectoryNotFoundException.
        if (request is null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        if (string.IsNullOrWhiteSpace(request.ConfigFile))
        {
            throw new ArgumentException("A configuration file is required.", nameof(request));
        }

        // Existence is checked on the path as given, so a relative path is resolved against the
        // current directory, the same way SaveVersion later resolves it.
        if (!File.Exists(request.ConfigFile))
        {
            throw new FileNotFoundException("The configuration file does not exist.", request.ConfigFile);
        }

        if (string.IsNullOrWhiteSpace(request.ProjectFolder))
        {
            request.ProjectFolder = Path.GetDirectoryName(request.ConfigFile);
        }

        if (string.IsNullOrWhiteSpace(request.ProjectFolder))
        {
            throw new ArgumentException("A project folder is required.", nameof(request));
        }

        if (!Directory.Exists(request.ProjectFolder))
        {
            throw new DirectoryNotFoundException($"The project folder '{request.ProjectFolder}' does not exist.");
        }
    }

    /// <summary>
    /// Copies Scripting, and Assemblies when the project has one, into the hash-named snapshot
    /// folder, skipping each part that already exists there. Because Assemblies is only copied when
    /// it is missing, a snapshot keeps the assemblies of the first version that created it, even if
    /// later versions with the same scripting hash were built again.
    /// </summary>
    private static void EnsureScriptingSnapshot(string projectFolder, string scriptingSnapshotFolder)
    {
        var scriptingOut = Path.Combine(scriptingSnapshotFolder, "Scripting");
        var assembliesOut = Path.Combine(scriptingSnapshotFolder, "Assemblies");

        if (!Directory.Exists(scriptingOut))
        {
            CopyDirectory(Path.Combine(projectFolder, "Scripting"), scriptingOut);
        }

        var assembliesSource = Path.Combine(projectFolder, "Assemblies");

        if (Directory.Exists(assembliesSource) && !Directory.Exists(assembliesOut))
        {
            CopyDirectory(assembliesSource, assembliesOut);
        }
    }

    /// <summary>
    /// Replaces one project folder with its snapshot copy and returns true. It returns false
    /// without touching the project when the entry has no snapshot path or the snapshot lacks that
    /// folder. The target is deleted whole first, so files added after the version was saved do not
    /// survive, and excluded content in the target, such as bin, obj or temporary files, is removed
    /// and not brought back.
    /// </summary>
    private static bool RestoreSnapshotFolder(string projectFolder, string backupFolder, ProjectVersionEntry entry, string folderName)
    {
        if (entry is null)
        {
            return false;
        }

        var snapshotRelativePath = GetScriptingSnapshotRelativePath(
            entry,
            entry.ScriptingHash ?? entry.ScriptingSnapshotId ?? string.Empty);

        if (string.IsNullOrWhiteSpace(snapshotRelativePath))
        {
            return false;
        }

        var source = Path.Combine(backupFolder, snapshotRelativePath, folderName);

        if (!Directory.Exists(source))
        {
            return false;
        }

        var target = Path.Combine(projectFolder, folderName);
        EnsurePathInside(projectFolder, target);

        if (Directory.Exists(target))
        {
            Directory.Delete(target, recursive: true);
        }

        CopyDirectory(source, target);
        return true;
    }

    /// <summary>
    /// Recursively copies a folder, skipping excluded directories and files and overwriting files
    /// that already exist in the target. A missing source is a silent no-op, so callers need not
    /// check first; an existing but empty source still creates the target folder.
    /// </summary>
    private static void CopyDirectory(string sourceFolder, string targetFolder)
    {
        if (!Directory.Exists(sourceFolder))
        {
            return;
        }

        Directory.CreateDirectory(targetFolder);

        foreach (var folder in Directory.EnumerateDirectories(sourceFolder))
        {
            if (IsExcludedDirectory(folder))
            {
                continue;
            }

            CopyDirectory(folder, Path.Combine(targetFolder, Path.GetFileName(folder)));
        }

        foreach (var file in Directory.EnumerateFiles(sourceFolder))
        {
            if (IsExcludedFile(file))
            {
                continue;
            }

            File.Copy(file, Path.Combine(targetFolder, Path.GetFileName(file)), true);
        }
    }

    /// <summary>
    /// Lazily yields a folder's files before descending into its subfolders, applying the same
    /// exclusions as CopyDirectory, so hashes and comparisons cover exactly the files a snapshot
    /// copies.
    /// </summary>
    private static IEnumerable<string> EnumerateVersionedFiles(string folder)
    {
        foreach (var file in Directory.EnumerateFiles(folder))
        {
            if (!IsExcludedFile(file))
            {
                yield return file;
            }
        }

        foreach (var directory in Directory.EnumerateDirectories(folder))
        {
            if (IsExcludedDirectory(directory))
            {
                continue;
            }

            foreach (var file in EnumerateVersionedFiles(directory))
            {
                yield return file;
            }
        }
    }

    /// <summary>
    /// Matches only the last path segment, ignoring case, so a folder named BIN or a nested obj
    /// anywhere in the tree is skipped with everything below it.
    /// </summary>
    private static bool IsExcludedDirectory(string directory)
    {
        return _excludedDirectoryNames.Contains(Path.GetFileName(directory));
    }

    /// <summary>
    /// A file is excluded by an extension in _excludedFileExtensions, by a leading '~', or by a
    /// ".tmp" ending; "~lock.cs" and "a.TMP" are both excluded.
    /// </summary>
    private static bool IsExcludedFile(string file)
    {
        if (_excludedFileExtensions.Contains(Path.GetExtension(file)))
        {
            return true;
        }

        var fileName = Path.GetFileName(file);
        return fileName.StartsWith("~", StringComparison.OrdinalIgnoreCase)
               || fileName.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Resolves a version's snapshot folder relative to Backup. It uses the stored path when
    /// present, otherwise ScriptingSnapshots/&lt;hash&gt;, and returns the empty string when
    /// neither is set, which every caller treats as having no snapshot.
    /// </summary>
    private static string GetScriptingSnapshotRelativePath(
        ProjectVersionEntry entry,
        string versionScriptingHash)
    {
        if (!string.IsNullOrWhiteSpace(entry.ScriptingSnapshotRelativePath))
        {
            return entry.ScriptingSnapshotRelativePath;
        }

        if (!string.IsNullOrWhiteSpace(versionScriptingHash))
        {
            return Path.Combine(ScriptingSnapshotsFolderName, versionScriptingHash);
        }

        return string.Empty;
    }

    /// <summary>
    /// Maps each versioned file under folder to its byte hash and size, keyed by its '/'-separated
    /// relative path compared case-insensitively, so the snapshot and current maps line up key by
    /// key; a blank or missing folder gives an empty map.
    /// </summary>
    private static Dictionary<string, VersionedFileInfo> CreateVersionedFileMap(string folder)
    {
        var result = new Dictionary<string, VersionedFileInfo>(StringComparer.OrdinalIgnoreCase);

        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            return result;
        }

        foreach (var file in EnumerateVersionedFiles(folder))
        {
            var relativePath = GetRelativePath(folder, file).Replace('\\', '/');
            var fileInfo = new FileInfo(file);

            result[relativePath] = new VersionedFileInfo
            {
                RelativePath = relativePath,
                Hash = ComputeFileHash(file),
                Size = fileInfo.Length
            };
        }

        return result;
    }

    /// <summary>
    /// Walks the union of both maps' paths in case-insensitive order. It emits Added for paths
    /// found only in current, Removed for paths found only in the snapshot, and Modified when both
    /// have the path with different hashes; unchanged files produce nothing. Sizes are reported but
    /// not compared, so a same-size file with different bytes still shows as Modified.
    /// </summary>
    private static List<ProjectVersionFileChange> CompareFileMaps(
        Dictionary<string, VersionedFileInfo> snapshotFiles,
        Dictionary<string, VersionedFileInfo> currentFiles)
    {
        var allPaths = snapshotFiles.Keys
            .Union(currentFiles.Keys, StringComparer.OrdinalIgnoreCase)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase);

        var changes = new List<ProjectVersionFileChange>();

        foreach (var relativePath in allPaths)
        {
            snapshotFiles.TryGetValue(relativePath, out var snapshotFile);
            currentFiles.TryGetValue(relativePath, out var currentFile);

            if (snapshotFile is null)
            {
                // The null-forgiving access holds because every path in the union comes from at
                // least one of the two maps.
                changes.Add(new ProjectVersionFileChange
                {
                    RelativePath = relativePath,
                    ChangeType = "Added",
                    CurrentHash = currentFile!.Hash,
                    CurrentSize = currentFile.Size
                });

                continue;
            }

            if (currentFile is null)
            {
                changes.Add(new ProjectVersionFileChange
                {
                    RelativePath = relativePath,
                    ChangeType = "Removed",
                    SnapshotHash = snapshotFile.Hash,
                    SnapshotSize = snapshotFile.Size
                });

                continue;
            }

            if (!string.Equals(snapshotFile.Hash, currentFile.Hash, StringComparison.OrdinalIgnoreCase))
            {
                changes.Add(new ProjectVersionFileChange
                {
                    RelativePath = relativePath,
                    ChangeType = "Modified",
                    SnapshotHash = snapshotFile.Hash,
                    CurrentHash = currentFile.Hash,
                    SnapshotSize = snapshotFile.Size,
                    CurrentSize = currentFile.Size
                });
            }
        }

        return changes;
    }

    /// <summary>
    /// The same three-way comparison as CompareFileMaps, but over configuration components keyed by
    /// category, collection and stable id. For Modified, the current component's names are
    /// reported, so a component renamed under the same Id appears under its new name.
    /// </summary>
    private static List<ProjectVersionOcfComponentChange> CompareOcfComponents(string snapshotConfigFile, string currentConfigFile)
    {
        if (!File.Exists(snapshotConfigFile) || !File.Exists(currentConfigFile))
        {
            return new List<ProjectVersionOcfComponentChange>();
        }

        var snapshotComponents = CreateOcfComponentMap(snapshotConfigFile);
        var currentComponents  = CreateOcfComponentMap(currentConfigFile);

        var allKeys = snapshotComponents.Keys
            .Union(currentComponents.Keys, StringComparer.OrdinalIgnoreCase)
            .OrderBy(key => key, StringComparer.OrdinalIgnoreCase);

        var changes = new List<ProjectVersionOcfComponentChange>();

        foreach (var key in allKeys)
        {
            snapshotComponents.TryGetValue(key, out var snapshotComponent);
            currentComponents.TryGetValue(key, out var currentComponent);

            if (snapshotComponent is null)
            {
                changes.Add(new ProjectVersionOcfComponentChange
                {
                    Category = currentComponent!.Category,
                    Collection = currentComponent.Collection,
                    ComponentName = currentComponent.ComponentName,
                    ChangeType = "Added"
                });

                continue;
            }

            if (currentComponent is null)
            {
                changes.Add(new ProjectVersionOcfComponentChange
                {
                    Category = snapshotComponent.Category,
                    Collection = snapshotComponent.Collection,
                    ComponentName = snapshotComponent.ComponentName,
                    ChangeType = "Removed"
                });

                continue;
            }

            if (!string.Equals(snapshotComponent.Hash, currentComponent.Hash, StringComparison.OrdinalIgnoreCase))
            {
                changes.Add(new ProjectVersionOcfComponentChange
                {
                    Category = currentComponent.Category,
                    Collection = currentComponent.Collection,
                    ComponentName = currentComponent.ComponentName,
                    ChangeType = "Modified"
                });
            }
        }

        return changes;
    }

    /// <summary>
    /// Splits a configuration file into hashed components: entries of the known list sections, each
    /// child of AccountSettings, and every other top-level element as a general setting. Unlike
    /// ComputeOcfContentHash there is no text fallback here, so a file that is not well-formed XML
    /// throws XmlException out through CompareWithCurrent.
    /// </summary>
    private static Dictionary<string, OcfComponentInfo> CreateOcfComponentMap(string configFile)
    {
        var xml = new XmlDocument { PreserveWhitespace = false };
        xml.Load(configFile);
        // Normalizing first means a component whose only differences lie in stripped attributes or
        // cleared elements is not reported as Modified.
        NormalizeOcfXml(xml);

        var result = new Dictionary<string, OcfComponentInfo>(StringComparer.OrdinalIgnoreCase);
        var root = xml.DocumentElement;

        if (root is null)
        {
            return result;
        }

        AddCollectionSection(result, root, "Profiles", GetProfileCategory);
        AddCollectionSection(result, root, "Locators", _ => "Locator");
        AddCollectionSection(result, root, "Databases", _ => "Database");
        AddCollectionSection(result, root, "ValidationRules", _ => "Validation rule");
        AddCollectionSection(result, root, "FieldFormatters", _ => "Field formatter");
        AddCollectionSection(result, root, "Projects", _ => "Project");

        AddAccountComponents(result, root);
        AddGeneralSettingComponents(result, root);

        return result;
    }

    /// <summary>
    /// Expects two levels under the section: each child element is a collection, each of its child
    /// elements is a component, and the category comes from the collection's element name. A
    /// section that is absent adds nothing.
    /// </summary>
    private static void AddCollectionSection(
        Dictionary<string, OcfComponentInfo> result,
        XmlElement root,
        string sectionName,
        Func<string, string> categoryResolver)
    {
        if (root.SelectSingleNode(sectionName) is not XmlElement section)
        {
            return;
        }

        foreach (var collection in section.ChildNodes.OfType<XmlElement>())
        {
            // The fallback index counts positions within one collection, so for components with
            // neither Id nor Name, inserting one earlier shifts the keys of the later ones and
            // changes how they are reported.
            var index = 0;

            foreach (var component in collection.ChildNodes.OfType<XmlElement>())
            {
                AddOcfComponent(
                    result,
                    category: categoryResolver(collection.Name),
                    collection: collection.Name,
                    component: component,
                    fallbackKey: $"{sectionName}/{collection.Name}/{index++}");
            }
        }
    }

    private static void AddAccountComponents(Dictionary<string, OcfComponentInfo> result, XmlElement root)
    {
        // Each child of AccountSettings is one component; the fallback key numbers them by
        // position across the whole section.
        if (root.SelectSingleNode("AccountSettings") is not XmlElement accountSettings)
        {
            return;
        }

        var index = 0;

        foreach (var account in accountSettings.ChildNodes.OfType<XmlElement>())
        {
            AddOcfComponent(
                result,
                category: "Account",
                collection: "AccountSettings",
                component: account,
                fallbackKey: $"AccountSettings/{index++}");
        }
    }

    /// <summary>
    /// Treats every top-level element not handled elsewhere as one component, keyed by its Id or
    /// Name when it has one and by its element name otherwise. Two siblings with the same element
    /// name and no Id or Name share a key, so only the later one is kept.
    /// </summary>
    private static void AddGeneralSettingComponents(Dictionary<string, OcfComponentInfo> result, XmlElement root)
    {
        // This set must list every section passed to AddCollectionSection plus AccountSettings;
        // otherwise those sections would also be hashed whole as general settings.
        var knownContainerNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Profiles",
            "Locators",
            "Databases",
            "ValidationRules",
            "FieldFormatters",
            "Projects",
            "AccountSettings"
        };

        foreach (var child in root.ChildNodes.OfType<XmlElement>())
        {
            if (knownContainerNames.Contains(child.Name))
            {
                continue;
            }

            AddOcfComponent(
                result,
                category: "General settings",
                collection: "Configuration",
                component: child,
                fallbackKey: $"Configuration/{child.Name}");
        }
    }

    /// <summary>
    /// Id and Name are each read from a child element first and from an attribute second; a present
    /// but empty child element returns an empty string, which skips the attribute and falls through
    /// to the next choice. For example, &lt;Locator
    /// Id="7"&gt;&lt;Name&gt;Main&lt;/Name&gt;&lt;/Locator&gt; in collection Locators gives the key
    /// "Locator|Locators|7" and the display name "Main". A later element with an equal key replaces
    /// the earlier entry.
    /// </summary>
    private static void AddOcfComponent(
        Dictionary<string, OcfComponentInfo> result,
        string category,
        string collection,
        XmlElement component,
        string fallbackKey)
    {
        var id = GetChildElementText(component, "Id") ?? component.GetAttribute("Id");
        var name = GetChildElementText(component, "Name") ?? component.GetAttribute("Name");

        var stableId = !string.IsNullOrWhiteSpace(id)
            ? id
            : (!string.IsNullOrWhiteSpace(name) ? name : fallbackKey);

        var displayName = !string.IsNullOrWhiteSpace(name)
            ? name
            : GetFriendlyElementName(component.Name);

        // The key prefers the Id, so a renamed component is not reported as removed and added.
        var key = $"{category}|{collection}|{stableId}";

        // The hash covers the whole normalized element, including its Id and Name, so any change
        // inside it marks the component as Modified.
        result[key] = new OcfComponentInfo
        {
            Category = category,
            Collection = collection,
            ComponentName = displayName,
            Hash = ComputeTextHash(component.OuterXml.Replace("\r\n", "\n", StringComparison.Ordinal))
        };
    }

    /// <summary>
    /// Any collection under Profiles other than the two named ones falls into the "Profile"
    /// category.
    /// </summary>
    private static string GetProfileCategory(string collectionName)
    {
        if (collectionName.Equals("WorkflowProfiles", StringComparison.OrdinalIgnoreCase))
        {
            return "Workflow";
        }

        if (collectionName.Equals("RuleProfiles", StringComparison.OrdinalIgnoreCase))
        {
            return "Rule flow";
        }

        return "Profile";
    }

    /// <summary>
    /// Returns the part after the last dot, so "Settings.Mail" gives "Mail"; a name ending in a dot
    /// comes back unchanged, and a blank name gives "-".
    /// </summary>
    private static string GetFriendlyElementName(string elementName)
    {
        if (string.IsNullOrWhiteSpace(elementName))
        {
            return "-";
        }

        var parts = elementName.Split('.');
        var shortName = parts.Last();

        return string.IsNullOrWhiteSpace(shortName) ? elementName : shortName;
    }

    /// <summary>
    /// Child names match ignoring case, InnerText joins all text beneath the first matching child,
    /// and null is returned only when no such child exists.
    /// </summary>
    private static string? GetChildElementText(XmlElement element, string childElementName)
    {
        return element.ChildNodes
            .OfType<XmlElement>()
            .FirstOrDefault(child => child.Name.Equals(childElementName, StringComparison.OrdinalIgnoreCase))
            ?.InnerText;
    }

    /// <summary>
    /// Writes restore-manifest.json and RESTORE.txt into the version folder, holding absolute
    /// source and target paths derived from the entry so the restore can be done by hand. The
    /// scripting paths point into the shared snapshot folder, so they stay valid only while
    /// DeleteVersions keeps that snapshot.
    /// </summary>
    private static void WriteRestoreFiles(string projectFolder, string backupFolder, string versionFolder, ProjectVersionEntry entry)
    {
        var configBackupFile = Path.Combine(backupFolder, entry.OcfBackupRelativePath);
        var configTargetFile = ResolveProjectRelativePath(projectFolder, entry.ConfigRelativePath);

        var scriptingSource = string.IsNullOrWhiteSpace(entry.ScriptingSnapshotRelativePath)
            ? string.Empty
            : Path.Combine(backupFolder, entry.ScriptingSnapshotRelativePath, "Scripting");

        var scriptingTarget = Path.Combine(projectFolder, "Scripting");

        var assembliesSource = string.IsNullOrWhiteSpace(entry.ScriptingSnapshotRelativePath)
            ? string.Empty
            : Path.Combine(backupFolder, entry.ScriptingSnapshotRelativePath, "Assemblies");

        var assembliesTarget = Path.Combine(projectFolder, "Assemblies");

        var manifest = new ProjectVersionRestoreManifest
        {
            ProjectName                  = new DirectoryInfo(projectFolder).Name,
            ProjectPath                  = projectFolder,
            Version                      = entry,
            ConfigRestoreSource          = configBackupFile,
            ConfigRestoreTarget          = configTargetFile,
            ScriptingRestoreSource       = scriptingSource,
            ScriptingRestoreTarget       = scriptingTarget,
            AssembliesRestoreSource      = assembliesSource,
            AssembliesRestoreTarget      = assembliesTarget
        };

        var manifestFile     = Path.Combine(versionFolder, RestoreManifestFileName);
        var instructionsFile = Path.Combine(versionFolder, RestoreInstructionsFileName);

        File.WriteAllText(manifestFile, JsonSerializer.Serialize(manifest, _jsonOptions), Encoding.UTF8);
        File.WriteAllText(instructionsFile, BuildRestoreInstructions(manifest),           Encoding.UTF8);
    }

    /// <summary>
    /// Step 2 is written whenever a snapshot path exists, while step 3 also checks that the
    /// Assemblies copy exists on disk, since a snapshot can lack it.
    /// </summary>
    private static string BuildRestoreInstructions(ProjectVersionRestoreManifest manifest)
    {
        var builder = new StringBuilder();
        builder.AppendLine("Brateria project version restore");
        builder.AppendLine();
        builder.AppendLine($"Version: {manifest.Version.VersionId}");
        builder.AppendLine($"Created: {manifest.Version.CreatedAt:yyyy-MM-dd HH:mm:ss}");
        builder.AppendLine($"Build status: {manifest.Version.BuildStatus}");
        builder.AppendLine();
        builder.AppendLine("Manual restore steps:");
        builder.AppendLine($"1. Copy '{manifest.ConfigRestoreSource}' to '{manifest.ConfigRestoreTarget}'.");

        if (!string.IsNullOrWhiteSpace(manifest.ScriptingRestoreSource))
        {
            builder.AppendLine($"2. Replace '{manifest.ScriptingRestoreTarget}' with '{manifest.ScriptingRestoreSource}'.");
        }
        else
        {
            builder.AppendLine("2. No scripting snapshot is linked to this version.");
        }

        if (!string.IsNullOrWhiteSpace(manifest.AssembliesRestoreSource) &&
            Directory.Exists(manifest.AssembliesRestoreSource))
        {
            builder.AppendLine($"3. Replace '{manifest.AssembliesRestoreTarget}' with '{manifest.AssembliesRestoreSource}'.");
        }
        else
        {
            builder.AppendLine("3. Rebuild scripting after restore if the assembly output is missing or outdated.");
        }

        return builder.ToString();
    }

    private static void SaveIndex(string projectFolder, ProjectVersionIndex index)
    {
        // The index lives at Backup/ProjectVersions.json under the project folder, the same file
        // LoadIndex reads.
        var indexFile = GetIndexFile(projectFolder);
        Directory.CreateDirectory(Path.GetDirectoryName(indexFile)!);

        // Write to a temporary file first, then replace the real index file.
        var tempFile = indexFile + ".tmp";
        
        // If serialization or this write throws, the existing index file is left untouched; a
        // leftover temporary file is overwritten by the next save.
        File.WriteAllText(tempFile, JsonSerializer.Serialize(index, _jsonOptions), Encoding.UTF8);
        File.Move(tempFile, indexFile, true);
    }

    private static string GetIndexFile(string projectFolder)
    {
        return Path.Combine(projectFolder, BackupFolderName, IndexFileName);
    }

    /// <summary>
    /// Builds "&lt;timestamp to milliseconds&gt;_&lt;first 8 hex chars&gt;" and appends _1, _2 and
    /// so on while a folder of that name exists. The 8 characters are the start of the
    /// configuration content hash, since it comes first in hashPart, and "00000000" is used only
    /// when the combined string is shorter than 8. If "..._1a2b3c4d" already exists, the next
    /// candidate is "..._1a2b3c4d_1".
    /// </summary>
    private static string CreateVersionId(string versionsFolder,
                                          DateTime createdAt,
                                          string ocfContentHash,
        string scriptingHash)
    {
        // A short hash postfix makes same-second saves readable.
        var hashPart = (ocfContentHash ?? string.Empty) + (scriptingHash ?? string.Empty);
        var hashSuffix = hashPart.Length >= 8 ? hashPart.Substring(0, 8) : "00000000";

        var baseName = $"{createdAt:yyyyMMdd_HHmmssfff}_{hashSuffix}";
        var candidate = baseName;
        var suffix = 1;

        while (Directory.Exists(Path.Combine(versionsFolder, candidate)))
        {
            candidate = $"{baseName}_{suffix++}";
        }

        return candidate;
    }

    /// <summary>
    /// Returns the lowercase hex SHA-256 of the raw bytes, read as a stream so large files are not
    /// loaded whole.
    /// </summary>
    private static string ComputeFileHash(string file)
    {
        using var sha256 = SHA256.Create();
        using var stream = File.OpenRead(file);
        return Convert.ToHexString(sha256.ComputeHash(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// Hashes the UTF-8 bytes of the text, so the same string always yields the same lowercase hex.
    /// </summary>
    private static string ComputeTextHash(string text)
    {
        using var sha256 = SHA256.Create();
        return Convert.ToHexString(sha256.ComputeHash(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    }

    /// <summary>
    /// Changes the document in place: attributes named in _normalizedOcfAttributeNames are removed,
    /// and elements named in _normalizedOcfElementNames keep their tag but lose all content, child
    /// elements included, because setting InnerText replaces the children. Names match on the
    /// qualified name, ignoring case.
    /// </summary>
    private static void NormalizeOcfXml(XmlDocument xml)
    {
        // Values that should not affect a project
        // version are purged from the OCF.
        var attributes = xml.SelectNodes("//@*")?.OfType<XmlAttribute>().ToList()
                         ?? (List<XmlAttribute>)[];

        // Both node lists are copied with ToList before any node changes, so the edits do not
        // disturb the lists being walked.
        foreach (var attribute in attributes)
        {
            if (_normalizedOcfAttributeNames.Contains(attribute.Name))
            {
                attribute.OwnerElement?.RemoveAttributeNode(attribute);
            }
        }

        var elements = xml.SelectNodes("//*")?.OfType<XmlElement>().ToList()
                       ?? (List<XmlElement>)[];
        foreach (var element in elements)
        {
            if (_normalizedOcfElementNames.Contains(element.Name))
            {
                element.InnerText = string.Empty;
            }
        }
    }

    private static string ResolveProjectRelativePath(string projectFolder, string relativePath)
    {
        // When the config file is not inside the project folder, ConfigRelativePath may become absolute and
        // Path.Combine keeps it unchanged.
        var result = string.IsNullOrWhiteSpace(relativePath)
            ? projectFolder
            : Path.Combine(projectFolder, relativePath);

        EnsurePathInside(projectFolder, result);
        return result;
    }

    /// <summary>
    /// Accepts the root itself or anything below it, comparing full paths case-insensitively after
    /// adding one separator to the root. With root /data/Proj, both /data/Proj and
    /// /data/Proj/Backup pass, while /data/Project2 fails because the prefix checked is
    /// /data/Proj/. GetFullPath resolves ".." segments before the check.
    /// </summary>
    private static void EnsurePathInside(string rootFolder, string path)
    {
        var fullRoot = Path.GetFullPath(rootFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var fullPath = Path.GetFullPath(path);

        if (!fullPath.Equals(fullRoot.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)
            && !fullPath.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"Path '{fullPath}' is outside project folder '{rootFolder}'.");
        }
    }

    private static string GetRelativePath(string relativeTo, string path)
    {
        // Backslashes become the platform separator: on Windows this changes nothing, and
        // elsewhere it turns '\' into '/'.
        return Path.GetRelativePath(relativeTo, path).Replace('\\', Path.DirectorySeparatorChar);
    }

    /// <summary>
    /// Shared by the index and the restore manifest; with no naming policy set, property names are
    /// written exactly as declared.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Shared by copying, hashing and comparison, so a folder listed here is neither hashed nor
    /// copied into a snapshot.
    /// </summary>
    private static readonly HashSet<string> _excludedDirectoryNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "bin",
        "obj",
        ".vs",
        ".git",
        BackupFolderName
    };

    /// <summary>
    /// Matched against Path.GetExtension, which includes the dot, so each entry must start with
    /// '.'.
    /// </summary>
    private static readonly HashSet<string> _excludedFileExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".tmp",
        ".temp",
        ".bak",
        ".bck",
        ".user",
        ".suo"
    };

    /// <summary>
    /// Elements whose content is cleared before hashing and before component comparison, so edits
    /// to these values alone create no new version and no component change.
    /// </summary>
    private static readonly HashSet<string> _normalizedOcfElementNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "PassWord",
        "ClientSecret",
        "ZipFilePassWords",
        "ConnectionString",
        "ReportingConnectionString",
        "AbbyyLicensePassword",
        "ActivityScriptProperty"
    };

    /// <summary>
    /// Attributes removed before hashing, so a change in these alone does not create a new version.
    /// </summary>
    private static readonly HashSet<string> _normalizedOcfAttributeNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "ModifiedBy",
        "ModifiedDateTime"
    };

    /// <summary>
    /// Per-file record built by CreateVersionedFileMap and compared by CompareFileMaps.
    /// </summary>
    private sealed class VersionedFileInfo
    {
        public string RelativePath { get; set; } = string.Empty;
        public string Hash { get; set; } = string.Empty;
        public long Size { get; set; }
    }

    /// <summary>
    /// Per-component record built by AddOcfComponent; Hash covers the normalized element XML.
    /// </summary>
    private sealed class OcfComponentInfo
    {
        public string Category { get; set; } = string.Empty;
        public string Collection { get; set; } = string.Empty;
        public string ComponentName { get; set; } = string.Empty;
        public string Hash { get; set; } = string.Empty;
    }

    /// <summary>
    /// These names are part of the on-disk layout and of the relative paths stored in existing
    /// indexes, since ScriptingSnapshotRelativePath begins with ScriptingSnapshotsFolderName, so
    /// renaming them leaves existing backups unreachable by these lookups.
    /// </summary>
    public const string BackupFolderName             = "Backup";
    public const string IndexFileName                = "ProjectVersions.json";
    public const string VersionsFolderName           = "Versions";
    public const string ScriptingSnapshotsFolderName = "ScriptingSnapshots";
    public const string RestoreManifestFileName      = "restore-manifest.json";
    public const string RestoreInstructionsFileName  = "RESTORE.txt";
}
