using System;
using System.IO;
using System.Text;

namespace Brateria.Enterprise.Common.Storage;

/// <summary>
/// <see cref="IFileStorage"/> over the local file system. Paths are file system paths, so
/// resolution is an identity operation and publishing only copies when the paths differ.
/// </summary>
public sealed class FileSystemStorage : IFileStorage
{
    public string GetLocalPath(string path) => path;

    public string GetLocalWritePath(string path) => path;

    public void Publish(string localPath, string path)
    {
        // Full paths are compared case-insensitively so a file is never copied onto itself. A
        // different target file is overwritten.
        if (!Path.GetFullPath(localPath).Equals(Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))
        {
            File.Copy(localPath, path, overwrite: true);
        }
    }

    public bool Exists(string path) => File.Exists(path);

    public Stream OpenRead(string path) =>
        new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);

    /// <summary>
    /// FileMode.Create truncates an existing file, and FileShare.Read lets readers open it while it
    /// is being written.
    /// </summary>
    public Stream OpenWrite(string path) =>
        new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);

    public byte[] ReadAllBytes(string path) => File.ReadAllBytes(path);

    public void WriteAllBytes(string path, byte[] bytes) => File.WriteAllBytes(path, bytes);

    public string ReadAllText(string path, Encoding encoding) => File.ReadAllText(path, encoding);

    public void WriteAllText(string path, string contents, Encoding encoding) =>
        File.WriteAllText(path, contents, encoding);

    /// <summary>
    /// A missing file is not an error for File.Delete.
    /// </summary>
    public void Delete(string path) => File.Delete(path);
}
