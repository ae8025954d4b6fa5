using System.IO;
using System.Text;

namespace Brateria.Enterprise.Common.Storage;

/// <summary>
/// Storage behind <see cref="FileStorage"/>. Paths are resolved to local files for reading
/// (GetLocalPath) and writing (GetLocalWritePath, then Publish).
/// </summary>
public interface IFileStorage
{
    string GetLocalPath(string path);

    string GetLocalWritePath(string path);

    void Publish(string localPath, string path);

    bool Exists(string path);

    Stream OpenRead(string path);

    Stream OpenWrite(string path);

    byte[] ReadAllBytes(string path);

    void WriteAllBytes(string path, byte[] bytes);

    string ReadAllText(string path, Encoding encoding);

    void WriteAllText(string path, string contents, Encoding encoding);

    void Delete(string path);
}
