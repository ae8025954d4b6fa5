namespace Brateria.Enterprise.ClassBuilderBert;

public static partial class BuilderWorkspace
{
    /// <summary>
    /// Puts a finished temporary file in place of target in one step (replacing any earlier file).
    /// </summary>
    private static void PublishFile(string temporary, string target)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target))!);
        File.Move(temporary, target, overwrite: true);
    }
}
