/*
 * Implements the CLI commands that check and add links from the loaded configuration to external
 * config files, and that list, add, remove, rename and build C# scripts in a project's scripting
 * folder. The link commands resolve each configured path against the config's folder and read the
 * target's XML root for ConfigId and Version. They compare these with the loaded config's id and
 * with the version of the assembly that defines CoreSettings. The script commands locate
 * Scripting/BrateriaScripting and its csproj, then change source files and csproj Compile items
 * inside ExecuteScriptMutationWithRollback, which restores the touched files if any step throws.
 * Successful commands print one JSON object and return 0, or 1 for a reported problem; caught
 * errors go through EmitError with code 3.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using Brateria.Enterprise.Activities.Routing.Settings;
using Brateria.Enterprise.Activities.Validation;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Core.Settings;

namespace Brateria.Enterprise.ConfigCli;

public static partial class Program
{
    /// <summary>
    /// Checks every linked project and prints one JSON report. It returns 1 when any link is
    /// invalid and 0 otherwise, while the report's ok field stays true in both cases. Relative
    /// links resolve against the folder that holds configPath, not the working directory.
    /// </summary>
    private static int ProjectCheckCommand(CoreSettings settings, string configPath)
    {
        var baseDirectory = Path.GetDirectoryName(Path.GetFullPath(configPath)) 
                            ?? Directory.GetCurrentDirectory();
        var expectedVersion = GetExpectedConfigVersion();
        var items = ProjectsCollection.Projects
            .Select(project =>
            {
                var item = new ProjectCheckItem { Project = project };
                try
                {
                    if (string.IsNullOrWhiteSpace(project.ProjectPath))
                        throw new InvalidDataException("Linked project path is empty.");
                    item.ResolvedPath = ResolveLinkedProjectPath(baseDirectory, project.ProjectPath);
                    var path = item.ResolvedPath;
                    var (configId, version) = ReadConfigHeader(path);
                    item.Exists = true;
                    item.ConfigId = configId;
                    item.Version = version;
                    item.Valid = configId != Global.LoadedConfigId && string.Equals(version, expectedVersion, StringComparison.Ordinal);
                    if (configId == Global.LoadedConfigId)
                        item.Error = "A configuration cannot link to itself.";
                    else if (!string.Equals(version, expectedVersion, StringComparison.Ordinal))
                        item.Error = $"Config version '{version}' does not match required version '{expectedVersion}'.";
                }
                catch (Exception e)
                {
                    // Exists is recomputed because the throw may come after the file was found. A
                    // present but malformed file therefore reports exists true and valid false,
                    // while a blank path leaves ResolvedPath null and exists false.
                    item.Exists = !string.IsNullOrWhiteSpace(item.ResolvedPath) && File.Exists(item.ResolvedPath);
                    item.Valid = false;
                    item.Error = e.Message;
                }
                return item;
            })
            .ToArray();
        // The duplicate checks run only after every item has been read. Paths compare ignoring
        // case, so 'a.ocf' and './A.ocf' in the same folder mark both links invalid and overwrite
        // any earlier error.
        foreach (var group in items.Where(item => !string.IsNullOrWhiteSpace(item.ResolvedPath))
                     .GroupBy(item => item.ResolvedPath!, StringComparer.OrdinalIgnoreCase)
                     .Where(group => group.Count() > 1))
        {
            foreach (var item in group)
            {
                item.Valid = false;
                item.Error = "Multiple project links resolve to the same config path '" + item.ResolvedPath + "'.";
            }
        }
        // This pass runs last, so for an item that also shares a path, its ConfigId message
        // replaces the duplicate-path message.
        foreach (var group in items.Where(item => item.ConfigId.HasValue)
                     .GroupBy(item => item.ConfigId!.Value)
                     .Where(group => group.Count() > 1))
        {
            foreach (var item in group)
            {
                item.Valid = false;
                item.Error = $"Multiple project links reuse ConfigId '{group.Key}'.";
            }
        }
        var rows = items
            .Select(item => new
            {
                id = item.Project.Id.ToString(),
                name = item.Project.Name,
                configuredPath = item.Project.ProjectPath,
                resolvedPath = item.ResolvedPath,
                exists = item.Exists,
                valid = item.Valid,
                configId = item.ConfigId?.ToString(),
                version = item.Version,
                error = item.Error
            })
            .Cast<object>()
            .ToArray();
        var errorCount = items.Count(item => !item.Valid);
        Console.WriteLine(JsonSerializer.Serialize(new
        {
            command = "project-check",
            ok = true,
            sourcePath = Path.GetFullPath(configPath),
            count = rows.Length,
            errorCount,
            projects = rows,
            nextStep = "Edit an external config by running the CLI directly against its resolvedPath. Use --if-match when coordinating multiple agents."
        }, JsonOptions));
        return errorCount > 0 ? 1 : 0;
    }

    /// <summary>
    /// Links one external config after three checks, each answered through EmitError with code 3.
    /// The version must equal the expected version, the config must not be the loaded one, and
    /// neither its ConfigId nor its resolved path may already be linked. Relative paths resolve
    /// against the folder of _currentSourcePath.
    /// </summary>
    private static int AddProjectCommand(CoreSettings settings, string outPath, string externalPath, string? name)
    {
        try
        {
            var baseDirectory = Path.GetDirectoryName(Path.GetFullPath(_currentSourcePath!)) 
                                ?? Directory.GetCurrentDirectory();
            var resolved = ResolveLinkedProjectPath(baseDirectory, externalPath);
            var (projectId, version) = ReadConfigHeader(resolved);
            var expectedVersion = GetExpectedConfigVersion();
            if (!string.Equals(version, expectedVersion, StringComparison.Ordinal))
                return EmitError(outPath, $"External project version '{version}' does not match required version '{expectedVersion}'.", null, 3);
            if (projectId == Global.LoadedConfigId)
                return EmitError(outPath, "A configuration cannot link to itself as an external project.", null, 3);
            // Existing links are re-resolved against the same base, so a relative spelling and an
            // absolute spelling of one file count as the same link.
            if (ProjectsCollection.Projects.Any(project => project.ProjectId == projectId ||
                    string.Equals(ResolveLinkedProjectPath(baseDirectory, project.ProjectPath), resolved, StringComparison.OrdinalIgnoreCase)))
                return EmitError(outPath, $"External project {projectId} is already linked.", null, 3);
            // ProjectPath stores externalPath as typed rather than the resolved form. Name falls
            // back to the file name without its extension, e.g. '../shared/Routing.ocf' gives
            // 'Routing'.
            var project = new Project
            {
                ParentProjectId = Global.LoadedConfigId,
                ProjectId = projectId,
                ProjectPath = externalPath,
                Name = string.IsNullOrWhiteSpace(name) ? Path.GetFileNameWithoutExtension(resolved) : name
            };
            ProjectsCollection.Projects.Add(project);
            return SaveAndEmit(settings, "add-project", null, outPath, new
            {
                project = new
                {
                    id = project.Id.ToString(),
                    name = project.Name,
                    configuredPath = externalPath,
                    resolvedPath = resolved,
                    configId = projectId.ToString(),
                    version
                }
            }, null, true);
        }
        catch (Exception e)
        {
            // Any exception, including a missing file or a bad header, is reported with its type
            // name and code 3.
            return EmitError(outPath, e.Message, e.GetType().Name, 3);
        }
    }

    /// <summary>
    /// Rooted paths are used as given and the rest are joined to baseDirectory. GetFullPath then
    /// collapses '.' and '..', e.g. base /cfg with '../lib/x.ocf' yields /lib/x.ocf.
    /// </summary>
    private static string ResolveLinkedProjectPath(string baseDirectory, string configuredPath)
        => Path.GetFullPath(Path.IsPathRooted(configuredPath) 
            ? configuredPath 
            : Path.Combine(baseDirectory, configuredPath));

    /// <summary>
    /// Loads the XML but reads only the root element. The root must be named exactly Configuration
    /// and carry a ConfigId that parses as a non-empty GUID, otherwise an exception is thrown.
    /// Version is returned unchecked, and callers compare it.
    /// </summary>
    private static (Guid ConfigId, string Version) ReadConfigHeader(string path)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("External config does not exist: " + path);
        var document = new System.Xml.XmlDocument();
        document.Load(path);
        var root = document.DocumentElement ?? throw new InvalidDataException("Config has no XML root element.");
        if (!root.Name.Equals("Configuration", StringComparison.Ordinal)) throw new InvalidDataException("Expected Configuration root, found " + root.Name + ".");
        var idText = root.GetAttribute("ConfigId");
        if (!Guid.TryParse(idText, out var configId) || configId == Guid.Empty) throw new InvalidDataException("ConfigId is missing or invalid.");
        return (configId, root.GetAttribute("Version"));
    }

    /// <summary>
    /// The required config version is the version string of the assembly that defines CoreSettings,
    /// so a config must match it character for character.
    /// </summary>
    private static string GetExpectedConfigVersion()
        => typeof(CoreSettings).Assembly.GetName().Version?.ToString()
           ?? throw new InvalidOperationException("Core model assembly version is unavailable.");

    /// <summary>
    /// Lists every .cs file under the scripting source root, skipping build output, sorted by
    /// folder and then by name ignoring case. It also prints the allowed script kinds with their
    /// folders and templates.
    /// </summary>
    private static int ScriptListCommand(string projectFolder)
    {
        try
        {
            var root = ResolveScriptSourceRoot(projectFolder);
            var files = Directory.EnumerateFiles(root, "*.cs", SearchOption.AllDirectories)
                .Where(path => !IsBuildArtifactPath(root, path))
                .Select(path => new
                {
                    name = Path.GetFileNameWithoutExtension(path),
                    folder = Path.GetRelativePath(root, Path.GetDirectoryName(path) ?? root).Replace('\\', '/'),
                    path = Path.GetFullPath(path),
                    sizeBytes = new FileInfo(path).Length,
                })
                .OrderBy(script => script.folder, StringComparer.OrdinalIgnoreCase)
                .ThenBy(script => script.name, StringComparer.OrdinalIgnoreCase)
                .Cast<object>()
                .ToArray();
            Console.WriteLine(JsonSerializer.Serialize(new
            {
                command = "script-list",
                ok = true,
                projectFolder = Path.GetFullPath(projectFolder),
                count = files.Length,
                scripts = files,
                allowedKinds = ScriptKinds.Select(kind => new { kind = kind.Key, folder = kind.Folder, template = kind.Template })
                    .ToArray()
            }, JsonOptions));
            return 0;
        }
        catch (Exception e)
        {
            return EmitError(projectFolder, e.Message, e.GetType().Name, 3);
        }
    }

    /// <summary>
    /// Creates a script from its kind's template. The kind and the class name are validated before
    /// any file is touched, and an existing file is refused unless _force is set.
    /// </summary>
    private static int ScriptAddCommand(string projectFolder, string kindKey, string className)
    {
        try
        {
            var kind = ResolveScriptKind(kindKey);
            EnsureValidScriptClassName(className);
            var sourceRoot = ResolveScriptSourceRoot(projectFolder);
            var target = Path.Combine(sourceRoot, kind.Folder, className + ".cs");
            if (File.Exists(target) && !_force) 
                return EmitError(target, "Script already exists. Pass --force to replace it.", null, 3);
            var template = ResolveScriptTemplate(kind.Template);
            var source = File.ReadAllText(template);
            // Replaces whole-word uses of the template name with the class name. With a template
            // named Sample and class Foo, 'class Sample' becomes 'class Foo' but 'SampleHelper' is
            // left alone.
            source = Regex.Replace(source, @"\b" + Regex.Escape(kind.Template) + @"\b", className,
                RegexOptions.CultureInvariant);
            // The target file and the csproj are snapshotted first. If either write fails, the new
            // file is deleted and the csproj text is restored.
            ExecuteScriptMutationWithRollback([target, Path.Combine(sourceRoot, "BrateriaScripting.csproj")], () =>
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                AtomicWriteText(target, source);
                UpdateScriptProject(sourceRoot, kind.Folder, className, null, remove: false);
            });
            return EmitScriptMutation("script-add", projectFolder, kind, className, null, target,
                "Run script-build, then update/create the configuration object that references this class.");
        }
        catch (Exception e)
        {
            return EmitError(projectFolder, e.Message, e.GetType().Name, 3);
        }
    }

    private static int ScriptRemoveCommand(string projectFolder, string kindKey, string className)
    {
        try
        {
            var kind = ResolveScriptKind(kindKey);
            var sourceRoot = ResolveScriptSourceRoot(projectFolder);
            var target = Path.Combine(sourceRoot, kind.Folder, className + ".cs");
            if (!File.Exists(target)) return EmitError(target, "Script does not exist.", null, 3);
            // References are searched only in the top-level .ocf files of the project folder. If
            // any exist and _force is not set, nothing changes and exit code 1 is returned with
            // the referencing paths.
            var references = FindScriptTextReferences(projectFolder, className).ToArray();
            if (references.Length > 0 && !_force)
            {
                Console.WriteLine(JsonSerializer.Serialize(new
                {
                    command = "script-remove",
                    ok = true,
                    changed = false,
                    referenced = true,
                    className,
                    references,
                    nextStep = "Update the configuration references first, or pass --force after accepting dangling script references."
                }, JsonOptions));
                return 1;
            }
            ExecuteScriptMutationWithRollback([target, Path.Combine(sourceRoot, "BrateriaScripting.csproj")], () =>
            {
                // The csproj entry is removed before the file is deleted, and a failure in either
                // step restores both from the snapshot.
                UpdateScriptProject(sourceRoot, kind.Folder, className, null, remove: true);
                File.Delete(target);
            });
            return EmitScriptMutation("script-remove", projectFolder, kind, className, null, target,
                "The source file was deleted and is not recoverable by the CLI; source control can restore it.");
        }
        catch (Exception e)
        {
            return EmitError(projectFolder, e.Message, e.GetType().Name, 3);
        }
    }

    /// <summary>
    /// Renames a script in three steps: it writes the new file with whole-word occurrences of
    /// oldName replaced, repoints the csproj Compile item, then deletes the old file. Only the new
    /// name is checked for validity.
    /// </summary>
    private static int ScriptRenameCommand(string projectFolder, string kindKey, string oldName, string newName)
    {
        try
        {
            var kind = ResolveScriptKind(kindKey);
            EnsureValidScriptClassName(newName);
            var sourceRoot = ResolveScriptSourceRoot(projectFolder);
            var oldPath = Path.Combine(sourceRoot, kind.Folder, oldName + ".cs");
            var newPath = Path.Combine(sourceRoot, kind.Folder, newName + ".cs");
            if (!File.Exists(oldPath)) return EmitError(oldPath, "Source script does not exist.", null, 3);
            if (File.Exists(newPath) && !_force) return EmitError(newPath, "Target script already exists. Pass --force to replace it.", null, 3);
            var source = File.ReadAllText(oldPath);
            var renamed = Regex.Replace(source, @"\b" + Regex.Escape(oldName) + @"\b", newName,
                RegexOptions.CultureInvariant);
            // All three files are snapshotted. On failure the old file's text is restored and a
            // new file that did not exist before is deleted.
            ExecuteScriptMutationWithRollback([oldPath, newPath, Path.Combine(sourceRoot, "BrateriaScripting.csproj")], () =>
            {
                AtomicWriteText(newPath, renamed);
                UpdateScriptProject(sourceRoot, kind.Folder, newName, oldName, remove: false);
                // For a case-only rename such as foo to Foo the paths compare equal here, so the
                // old file is kept; on a case-insensitive file system it is the file just written.
                if (!string.Equals(oldPath, newPath, StringComparison.OrdinalIgnoreCase)) File.Delete(oldPath);
            });
            return EmitScriptMutation("script-rename", projectFolder, kind, newName, oldName, newPath,
                "Update configuration properties that still reference the old class name, then run script-build.");
        }
        catch (Exception e)
        {
            return EmitError(projectFolder, e.Message, e.GetType().Name, 3);
        }
    }

    /// <summary>
    /// Builds the project's scripts and reports the captured compiler output as JSON. It returns 1
    /// when BuildScriptsIfPresent reports failure text and 0 otherwise.
    /// </summary>
    private static int ScriptBuildCommand(string projectFolder)
    {
        var scriptProjectFolder = Path.GetFullPath(projectFolder);
        try
        {
            // Sets the shared _currentSourcePath to the first .ocf found directly in the folder,
            // or to null when there is none. In the null case project.ocf is used as the source
            // path and no config is loaded.
            _currentSourcePath = Directory.EnumerateFiles(scriptProjectFolder, "*.ocf", SearchOption.TopDirectoryOnly)
                .FirstOrDefault();
            var sourcePath = _currentSourcePath ?? Path.Combine(scriptProjectFolder, "project.ocf");
            // The project's ConfigId names the assembly (Assemblies/<ConfigId>.dll, the one the
            // project loads), so the .ocf is loaded first.
            var loaded = _currentSourcePath == null ? 0 : RunWithConfig(_currentSourcePath, _ => 0);
            // A nonzero result from loading the config is returned as is, and the build is
            // skipped.
            if (loaded != 0) return loaded;
            var originalOut = Console.Out;
            using var captured = new StringWriter();
            string? failure;
            try
            {
                // Output is redirected only around the build call and restored in finally, so an
                // exception cannot leave Console.Out pointing at the buffer.
                Console.SetOut(captured);
                failure = BuildScriptsIfPresent(sourcePath);
            }
            finally
            {
                Console.SetOut(originalOut);
            }
            // Splitting on both CR and LF and dropping empty entries yields one array item per
            // non-blank line, whatever the line endings.
            var output = captured.ToString().Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
            Console.WriteLine(JsonSerializer.Serialize(new
            {
                command = "script-build",
                ok = true,
                projectFolder = scriptProjectFolder,
                built = string.IsNullOrWhiteSpace(failure),
                error = failure,
                compilerOutput = output
            }, JsonOptions));
            return string.IsNullOrWhiteSpace(failure) ? 0 : 1;
        }
        catch (Exception e)
        {
            return EmitError(scriptProjectFolder, e.Message, e.GetType().Name, 3);
        }
    }

    /// <summary>
    /// The scripting project must sit at Scripting/BrateriaScripting under the project folder. A
    /// missing csproj throws FileNotFoundException, which the callers report with code 3.
    /// </summary>
    private static string ResolveScriptSourceRoot(string projectFolder)
    {
        var folder = Path.GetFullPath(projectFolder);
        var root = Path.Combine(folder, "Scripting", "BrateriaScripting");
        var project = Path.Combine(root, "BrateriaScripting.csproj");
        if (!File.Exists(project)) throw new FileNotFoundException("Scripting project not found: " + project);
        return root;
    }

    /// <summary>
    /// Kind keys match ignoring case, and an unknown key throws with the list of allowed keys.
    /// </summary>
    private static ScriptKind ResolveScriptKind(string key)
        => ScriptKinds.FirstOrDefault(kind => kind.Key.Equals(key, StringComparison.OrdinalIgnoreCase))
           ?? throw new ArgumentException($"Unknown script kind '{key}'. Allowed: {string.Join(", ", ScriptKinds.Select(kind => kind.Key))}.");

    /// <summary>
    /// Templates are read from a Scripting folder beside the running CLI, not from the project.
    /// </summary>
    private static string ResolveScriptTemplate(string name)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Scripting", name + ".cs");
        if (!File.Exists(path)) throw new FileNotFoundException("Script template not found: " + path);
        return path;
    }

    /// <summary>
    /// A rejected name throws ArgumentException before any file path is built from it.
    /// </summary>
    private static void EnsureValidScriptClassName(string className)
    {
        if (!Brateria.Enterprise.Scripting.ScriptHandler.IsValidClassName(className))
            throw new ArgumentException("'" + className + "' is not a valid C# script class name.");
    }

    /// <summary>
    /// Edits the csproj Compile items in one of three ways. With remove set, it deletes the item
    /// whose Include matches oldInclude, if there is one. Otherwise, a matching item has its
    /// Include changed to the new path. If no item matches, a new item is added unless one with
    /// that Include already exists. Include joins folder and file name with the platform separator,
    /// e.g. Actions and Foo give Actions/Foo.cs on Linux, and all matching ignores case.
    /// </summary>
    private static void UpdateScriptProject(string sourceRoot, string folder, string name, string? oldName,
        bool remove)
    {
        var project = Path.Combine(sourceRoot, "BrateriaScripting.csproj");
        var document = System.Xml.Linq.XDocument.Load(project, System.Xml.Linq.LoadOptions.PreserveWhitespace);
        var root = document.Root ?? throw new InvalidDataException("Scripting csproj has no root element.");
        var include = Path.Combine(folder, name + ".cs");
        // Without oldName the lookup uses the new include, so an add that finds an existing item
        // only rewrites it with the same value.
        var oldInclude = oldName is null ? include : Path.Combine(folder, oldName + ".cs");
        var existing = root.Descendants("Compile").FirstOrDefault(element =>
            string.Equals((string?)element.Attribute("Include"), oldInclude, StringComparison.OrdinalIgnoreCase));
        if (remove)
        {
            existing?.Remove();
        }
        else if (existing is not null)
        {
            existing.SetAttributeValue("Include", include);
        }
        else if (!root.Descendants("Compile").Any(element =>
                     string.Equals((string?)element.Attribute("Include"), include, StringComparison.OrdinalIgnoreCase)))
        {
            // A new item goes into the first ItemGroup that already holds Compile items; if there
            // is none, a fresh ItemGroup is appended to the root.
            var group = root.Elements("ItemGroup").FirstOrDefault(group => group.Elements("Compile").Any())
                        ?? new System.Xml.Linq.XElement("ItemGroup");
            if (group.Parent is null) root.Add(group);
            group.Add(new System.Xml.Linq.XElement("Compile", new System.Xml.Linq.XAttribute("Include", include)));
        }
        // Whitespace was preserved on load and formatting is disabled on save, so untouched parts
        // of the csproj keep their layout.
        AtomicWriteText(project, document.ToString(System.Xml.Linq.SaveOptions.DisableFormatting));
    }

    /// <summary>
    /// Writes the full content, as UTF-8 without a byte order mark, to a hidden temp file in the
    /// same folder before the target changes. It then swaps the file in with File.Replace, or moves
    /// it into place when the target is new. The temp and backup names carry fresh GUIDs, and both
    /// files are deleted in finally whether or not the write succeeded.
    /// </summary>
    private static void AtomicWriteText(string path, string content)
    {
        var folder = Path.GetDirectoryName(path) ?? Directory.GetCurrentDirectory();
        Directory.CreateDirectory(folder);
        var temp = Path.Combine(folder, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        var backup = Path.Combine(folder, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.bak");
        try
        {
            File.WriteAllText(temp, content, new UTF8Encoding(false));
            if (File.Exists(path)) { File.Replace(temp, path, backup, ignoreMetadataErrors: true); TryDeleteFile(backup); }
            else File.Move(temp, path);
        }
        finally { TryDeleteFile(temp); TryDeleteFile(backup); }
    }

    /// <summary>
    /// Snapshots the text of each distinct path, compared ignoring case, before running the
    /// mutation. On any exception it rewrites files that existed, deletes files that did not, and
    /// rethrows the original exception. A failure while restoring one file is swallowed and the
    /// loop moves on.
    /// </summary>
    private static void ExecuteScriptMutationWithRollback(IEnumerable<string> paths, Action mutation)
    {
        var originals = paths.Distinct(StringComparer.OrdinalIgnoreCase).ToDictionary(path => path,
            path => File.Exists(path) ? File.ReadAllText(path) : null,
            StringComparer.OrdinalIgnoreCase);
        try
        {
            mutation();
        }
        catch
        {
            foreach (var (path, original) in originals)
            {
                try
                {
                    if (original is null) TryDeleteFile(path);
                    else AtomicWriteText(path, original);
                }
                catch
                {
                    // Preserve the original mutation failure as the command result.
                }
            }
            throw;
        }
    }

    /// <summary>
    /// A class counts as referenced when it forms the whole text of an XML element, allowing
    /// surrounding whitespace and ignoring case. For example, '&lt;Script&gt; Foo &lt;/Script&gt;'
    /// matches Foo, but 'FooBar' or an attribute value does not. Matching paths are yielded lazily.
    /// </summary>
    private static IEnumerable<string> FindScriptTextReferences(string projectFolder, string className)
    {
        var folder = Path.GetFullPath(projectFolder);
        foreach (var path in Directory.EnumerateFiles(folder, "*.ocf", SearchOption.TopDirectoryOnly))
        {
            var text = File.ReadAllText(path);
            if (Regex.IsMatch(text, @">\s*" + Regex.Escape(className) + @"\s*<",
                    RegexOptions.CultureInvariant | RegexOptions.IgnoreCase))
                yield return path;
        }
    }

    /// <summary>
    /// Excludes a file when any segment of its path relative to the root is bin or obj in any case,
    /// e.g. Actions/obj/Debug/x.cs.
    /// </summary>
    private static bool IsBuildArtifactPath(string root, string path)
    {
        var relative = Path.GetRelativePath(root, path);
        return relative.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            .Any(part => part.Equals("bin", StringComparison.OrdinalIgnoreCase)
                         || part.Equals("obj", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Prints the success report shared by add, remove and rename; it marks changed as true and
    /// always returns 0.
    /// </summary>
    private static int EmitScriptMutation(string command, string projectFolder, ScriptKind kind, string className, string? previousName, string path, string next)
    {
        Console.WriteLine(JsonSerializer.Serialize(new
        {
            command,
            ok = true,
            changed = true,
            projectFolder = Path.GetFullPath(projectFolder),
            kind = kind.Key,
            sourceFolder = kind.Folder,
            className,
            previousClassName = previousName,
            path = Path.GetFullPath(path),
            nextStep = next
        }, JsonOptions));
        return 0;
    }

    /// <summary>
    /// Mode names match exactly and are case-sensitive. A null result from core validation becomes
    /// an empty list, and any other mode throws ArgumentOutOfRangeException.
    /// </summary>
    private static List<ValidateResult> RunValidation(CoreSettings settings, string mode)
        => mode switch
        {
            "structural" => ValidateStructure(settings),
            "core" => settings.Validate(CancellationToken.None) ?? [],
            _ => throw new ArgumentOutOfRangeException(nameof(mode), mode,
                "Allowed validation modes: structural, core.")
        };
}
