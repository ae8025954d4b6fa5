using System.Text.Json;
using System.Text.RegularExpressions;
using Brateria.Enterprise.SelectionListModel;

namespace Brateria.Enterprise.SelectionListBuilder;

/// <summary>
/// Paths, locks and atomic writes inside a model root.
/// </summary>
public static class BuilderPaths
{
    private static readonly Regex VersionName = new(@"\A[A-Za-z0-9][A-Za-z0-9._-]{0,127}\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// The full path of a configured model root; a blank root is an error.
    /// </summary>
    public static string RequiredRoot(string root)
    {
        if (string.IsNullOrWhiteSpace(root)) throw new ArgumentException("Select a SelectionList model root folder.");
        return Path.GetFullPath(root);
    }

    /// <summary>
    /// The folder of one immutable version under models/versions, or models/active for "active".
    /// Names with path characters are rejected.
    /// </summary>
    public static string Version(string root, string version)
    {
        if (string.IsNullOrWhiteSpace(version) || !VersionName.IsMatch(version) || version.Contains(".."))
            throw new ArgumentException("Invalid model version name.");
        root = RequiredRoot(root);
        return version == "active" ? Path.Combine(root, "models", "active") : Path.Combine(root, "models", "versions", version);
    }

    /// <summary>
    /// An exclusive lock on "&lt;root&gt;/&lt;name&gt;.lock", held until disposed. Another holder, in
    /// this or another process, is waited for up to 60 seconds.
    /// </summary>
    public static IDisposable Lock(string root, string name)
    {
        root = RequiredRoot(root);
        Directory.CreateDirectory(root);
        var path = Path.Combine(root, name + ".lock");
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (true)
        {
            try
            {
                return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.None);
            }
            catch (IOException) when (DateTime.UtcNow < deadline)
            {
                Thread.Sleep(100);
            }
        }
    }

    /// <summary>
    /// Writes JSON beside the target and moves it in place, so readers see the old or the new file.
    /// </summary>
    public static void AtomicWrite<T>(string path, T value)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(folder);
        var temporary = Path.Combine(folder, "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(value, ModelJson.Options));
        File.Move(temporary, path, overwrite: true);
    }

    /// <summary>
    /// Resolves a stored relative path and rejects one that leaves the folder.
    /// </summary>
    public static string Inside(string folder, string relative)
    {
        var baseFolder = Path.GetFullPath(folder);
        var full = Path.GetFullPath(Path.Combine(baseFolder, relative));
        var prefix = baseFolder.EndsWith(Path.DirectorySeparatorChar) ? baseFolder : baseFolder + Path.DirectorySeparatorChar;
        if (!full.StartsWith(prefix, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            throw new InvalidDataException("A stored path points outside its folder: " + relative);
        return full;
    }

    /// <summary>
    /// Moves a finished folder into place; an existing target is never overwritten.
    /// </summary>
    public static void MoveDirectory(string source, string target)
    {
        if (Directory.Exists(target)) throw new IOException("Target already exists: " + target);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target))!);
        Directory.Move(source, target);
    }
}
