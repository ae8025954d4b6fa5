/*
 * Resolves where model-related folders and files live under a model root: the models folder, the
 * active model, incoming and training data, iterations and the manifest. Most methods first pass
 * their path arguments through GetRequiredFullPath, so blank input throws ArgumentException and
 * relative input resolves against the process's current directory. Lookups prefer the lowercase
 * folder and the benchmark manifest, and use the legacy names only when those exist on disk. Path
 * equality and containment use PathComparison, which ignores case only on Windows.
 */
namespace Brateria.Enterprise.Common;

/// <summary>
/// Shared model folder contract used by ClassBuilder and QIWA.
/// </summary>
public static class ClassBuilderModelLayout
{
    public const string ModelsDirectoryName = "models";
    public const string LegacyModelsDirectoryName = "Models";
    public const string ActiveModelDirectoryName = "active";
    public const string DataDirectoryName = "data";
    public const string IncomingDirectoryName = "incoming";
    public const string TrainingDataDirectoryName = "training_data";
    public const string IterationsDirectoryName = "iterations";
    public const string BenchmarkManifestFileName = "benchmark-manifest.json";
    public const string LegacyManifestFileName = "manifest.json";

    /// <summary>
    /// Follows each platform's usual file system case rule: case-insensitive on Windows, exact
    /// elsewhere. IsPathWithin, PathsEqual and TryReplacePathPrefix compare with it.
    /// </summary>
    public static StringComparison PathComparison
        => OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>
    /// Applies the same case rule as PathComparison, for collections keyed by path.
    /// </summary>
    public static StringComparer PathComparer
        => OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    /// <summary>
    /// Returns root/models if it exists, else root/Models if that exists, else root/models even
    /// though it is missing, so the result may not exist yet.
    /// </summary>
    public static string ResolveModelsFolder(string modelRoot)
    {
        var root = GetRequiredFullPath(modelRoot, nameof(modelRoot));
        var modelsPath = Path.Combine(root, ModelsDirectoryName);
        if (Directory.Exists(modelsPath))
            return modelsPath;

        var legacyModelsPath = Path.Combine(root, LegacyModelsDirectoryName);
        // Fall back to the lowercase layout when neither layout exists yet.
        return Directory.Exists(legacyModelsPath) ? legacyModelsPath : modelsPath;
    }

    public static string ResolveActiveModelFolder(
        string modelRoot,
        string activeModel = ActiveModelDirectoryName)
    {
        // Whitespace-only names throw; other names are trimmed before joining, so " v2 " gives
        // models/v2.
        if (string.IsNullOrWhiteSpace(activeModel))
            throw new ArgumentException("An active model name is required.", nameof(activeModel));

        return Path.Combine(
            ResolveModelsFolder(modelRoot),
            activeModel.Trim());
    }

    /// <summary>
    /// Resolves a path from settings. Absolute paths are preserved; relative
    /// paths starting with models are rooted at the models folder, matching
    /// case-insensitively so old "Models/..." settings keep working.
    /// </summary>
    public static string ResolveModelPath(string modelRoot, string configuredPath)
    {
        var root = GetRequiredFullPath(modelRoot, nameof(modelRoot));
        if (string.IsNullOrWhiteSpace(configuredPath))
            throw new ArgumentException("A configured model path is required.", nameof(configuredPath));

        var value = configuredPath.Trim();
        // A fully qualified value is only normalised and ignores modelRoot entirely.
        if (Path.IsPathFullyQualified(value))
            return Path.GetFullPath(value);

        // Both slash kinds become the platform separator, so the prefix checks below work for
        // settings written on either platform.
        var separator = Path.DirectorySeparatorChar;
        var normalized = value
            .Replace('\\', separator)
            .Replace('/', separator);

        // Leading "./" segments are stripped repeatedly, so "././models/x" becomes "models/x"
        // before the prefix test.
        var currentDirectoryPrefix = "." + separator;
        while (normalized.StartsWith(currentDirectoryPrefix, StringComparison.Ordinal))
            normalized = normalized[currentDirectoryPrefix.Length..];

        var modelsPrefix = ModelsDirectoryName + separator;
        // A bare "models" in any case maps to the resolved models folder, which may be the legacy
        // "Models" directory.
        if (normalized.Equals(ModelsDirectoryName, StringComparison.OrdinalIgnoreCase))
            return ResolveModelsFolder(root);

        // The prefix includes the separator, so "modelsX/..." does not match. For example,
        // "Models/active/cfg.json" becomes the resolved models folder plus "active/cfg.json".
        if (normalized.StartsWith(modelsPrefix, StringComparison.OrdinalIgnoreCase))
            return Path.GetFullPath(Path.Combine(
                ResolveModelsFolder(root),
                normalized[modelsPrefix.Length..]));

        // Any other relative path is rooted at modelRoot, not at the models folder; GetFullPath
        // collapses any ".." segments.
        return Path.GetFullPath(Path.Combine(root, normalized));
    }

    public static bool IsPathWithin(string path, string root, bool includeRoot = true)
    {
        // Trailing separators are trimmed on both sides, so "C:\a\" and "C:\a" count as the same
        // folder.
        var fullPath = Path.TrimEndingDirectorySeparator(GetRequiredFullPath(path, nameof(path)));
        var fullRoot = Path.TrimEndingDirectorySeparator(GetRequiredFullPath(root, nameof(root)));

        if (fullPath.Equals(fullRoot, PathComparison))
            return includeRoot;

        // The appended separator keeps sibling folders that share a name prefix out:
        // "/data/models2" is not within "/data/models".
        return fullPath.StartsWith(fullRoot + Path.DirectorySeparatorChar, PathComparison);
    }

    /// <summary>
    /// Builds modelRoot/data/incoming; nothing is created or checked on disk, and the training data
    /// and iterations folders follow the same pattern.
    /// </summary>
    public static string GetIncomingFolder(string modelRoot)
        => Path.Combine(
            GetRequiredFullPath(modelRoot, nameof(modelRoot)),
            DataDirectoryName,
            IncomingDirectoryName);

    public static string GetTrainingDataFolder(string modelRoot)
        => Path.Combine(GetIncomingFolder(modelRoot), TrainingDataDirectoryName);

    public static string GetIterationsFolder(string modelRoot)
        => Path.Combine(
            GetRequiredFullPath(modelRoot, nameof(modelRoot)),
            DataDirectoryName,
            IterationsDirectoryName);

    /// <summary>
    /// Prefer the benchmark manifest; fall back to the legacy manifest.
    /// </summary>
    public static string? ResolveManifestPath(string activeModelFolder)
    {
        var folder = GetRequiredFullPath(activeModelFolder, nameof(activeModelFolder));
        var benchmarkManifest = Path.Combine(folder, BenchmarkManifestFileName);
        if (File.Exists(benchmarkManifest))
            return benchmarkManifest;

        // Returns null when neither manifest file exists, so callers must handle a missing
        // manifest.
        var legacyManifest = Path.Combine(folder, LegacyManifestFileName);
        return File.Exists(legacyManifest) ? legacyManifest : null;
    }

    /// <summary>
    /// Both sides become full paths first, so relative and absolute spellings of one location
    /// compare equal. Unlike IsPathWithin, trailing separators are not trimmed here.
    /// </summary>
    public static bool PathsEqual(string left, string right)
        => string.Equals(
            GetRequiredFullPath(left, nameof(left)),
            GetRequiredFullPath(right, nameof(right)),
            PathComparison);

    /// <summary>
    /// Replaces an exact path or a complete parent-path prefix. This
    /// deliberately does not treat C:\Models2 as being inside C:\Models.
    /// </summary>
    public static bool TryReplacePathPrefix(
        string? value,
        string oldRoot,
        string newRoot,
        out string replaced)
    {
        // replaced starts as the input, so a false result hands the value back unchanged,
        // including null.
        replaced = value!;
        if (string.IsNullOrEmpty(value))
            return false;

        var oldFullRoot = Path.TrimEndingDirectorySeparator(GetRequiredFullPath(oldRoot, nameof(oldRoot)));
        var newFullRoot = Path.TrimEndingDirectorySeparator(GetRequiredFullPath(newRoot, nameof(newRoot)));

        // value is compared as given, not made full, so it only matches when spelled as an
        // absolute path like oldRoot.
        if (value.Equals(oldFullRoot, PathComparison))
        {
            replaced = newFullRoot;
            return true;
        }

        if (!value.StartsWith(oldFullRoot, PathComparison) || value.Length <= oldFullRoot.Length)
            return false;

        // Suppose the old root is C:\Models. For C:\Models\a.onnx the next character is a
        // separator, so the result is newRoot plus "\a.onnx". For C:\Models2 it is '2', and the
        // method returns false.
        var separator = value[oldFullRoot.Length];
        if (separator != Path.DirectorySeparatorChar && separator != Path.AltDirectorySeparatorChar)
            return false;

        replaced = newFullRoot + value[oldFullRoot.Length..];
        return true;
    }

    /// <summary>
    /// Trims before expanding, so padded settings still resolve. Null or whitespace throws
    /// ArgumentException naming the caller's parameter.
    /// </summary>
    private static string GetRequiredFullPath(string path, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("A model path is required.", parameterName);
        return Path.GetFullPath(path.Trim());
    }
}
