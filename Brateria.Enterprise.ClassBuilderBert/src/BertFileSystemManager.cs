namespace Brateria.Enterprise.ClassBuilderBert;

/// <summary>
/// Numbered folders (batch_1, model_2, ...) of a model root, and moving files between them.
/// </summary>
internal static class BertFileSystemManager
{
    /// <summary>The next free numbered folder under parent; it is not created.</summary>
    public static string GetNextNumberedFolder(string parent, string prefix)
    {
        var next = 1;
        if (Directory.Exists(parent))
        {
            foreach (var dir in Directory.EnumerateDirectories(parent, prefix + "*"))
            {
                if (int.TryParse(Path.GetFileName(dir).Substring(prefix.Length), out var number) && number >= next)
                    next = number + 1;
            }
        }
        return Path.Combine(parent, prefix + next);
    }

    public static string CreateNextNumberedFolder(string parent, string prefix)
    {
        var folder = GetNextNumberedFolder(parent, prefix);
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// Moves each row's file from under sourceRoot into batchFolder, keeping its label folder.
    /// </summary>
    public static void MoveSelectedFilesToBatch(string sourceRoot, string batchFolder,
        IEnumerable<(string Label, string Text, string Filepath)> rows)
    {
        var root = Path.GetFullPath(sourceRoot);
        foreach (var row in rows)
        {
            var source = Path.GetFullPath(row.Filepath);
            if (!File.Exists(source))
                continue;
            var relative = Path.GetRelativePath(root, source);
            if (relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative))
                relative = Path.Combine(row.Label, Path.GetFileName(source));
            var target = Path.Combine(batchFolder, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Move(source, target, overwrite: true);
        }
    }

    /// <summary>
    /// Puts newFolder in place of activeFolder; the previous active folder is removed only after
    /// the new one is in place.
    /// </summary>
    public static void SwapFolders(string activeFolder, string newFolder)
    {
        string? previous = null;
        if (Directory.Exists(activeFolder))
        {
            previous = activeFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + ".previous-" + Guid.NewGuid().ToString("N");
            Directory.Move(activeFolder, previous);
        }
        try
        {
            Directory.Move(newFolder, activeFolder);
        }
        catch
        {
            if (previous != null)
                Directory.Move(previous, activeFolder);
            throw;
        }
        if (previous != null)
            Directory.Delete(previous, recursive: true);
    }
}
