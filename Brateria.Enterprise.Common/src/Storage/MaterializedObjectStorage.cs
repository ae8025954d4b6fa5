using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Brateria.Enterprise.Common.Storage;

/// <summary>
/// Base class for <see cref="IFileStorage"/> implementations that back every path with an
/// object in an object store. Reads are materialized into a per-instance scratch directory so
/// callers can use normal file APIs; writes are uploaded when the stream is disposed or right
/// after the bytes or text are written.
///
/// Concrete subclasses only provide the object-store primitives (<see cref="ObjectExists"/>,
/// <see cref="Download"/>, <see cref="Upload"/>, <see cref="DeleteObject"/>) plus key
/// normalization.
/// </summary>
public abstract class MaterializedObjectStorage : IFileStorage
{
    private readonly string _scratchDirectory;
    /// <summary>
    /// One lock object per key, kept for the lifetime of the instance.
    /// </summary>
    private readonly ConcurrentDictionary<string, object> _locks = new(StringComparer.Ordinal);

    protected MaterializedObjectStorage(string scratchDirectory)
    {
        // Stored as a full path, so every scratch path built from it is absolute.
        _scratchDirectory = Path.GetFullPath(scratchDirectory);
        Directory.CreateDirectory(_scratchDirectory);
    }

    /// <summary>
    /// Converts any path the host passes in into an object store key.
    /// </summary>
    protected abstract string NormalizeKey(string path);

    protected abstract bool ObjectExists(string key);

    protected abstract void Download(string key, string localPath);

    protected abstract void Upload(string localPath, string key);

    protected abstract void DeleteObject(string key);

    /// <summary>
    /// Downloads on every call and overwrites the scratch copy, even when one already exists.
    /// </summary>
    public string GetLocalPath(string path)
    {
        var key = NormalizeKey(path);
        var local = LocalPath(key);

        // Serialize materializations per key so concurrent readers of the same document do not
        // race on the scratch file.
        var gate = _locks.GetOrAdd(key, _ => new object());
        lock (gate)
        {
            Download(key, local);
        }

        return local;
    }

    /// <summary>
    /// Only reserves the scratch location. Nothing is downloaded, so the caller must write the full
    /// content.
    /// </summary>
    public string GetLocalWritePath(string path)
    {
        var local = LocalPath(NormalizeKey(path));
        Directory.CreateDirectory(Path.GetDirectoryName(local)!);
        return local;
    }

    public void Publish(string localPath, string path) => Upload(localPath, NormalizeKey(path));

    public bool Exists(string path) => ObjectExists(NormalizeKey(path));

    public Stream OpenRead(string path)
    {
        // Each reader gets its own scratch copy, removed when the stream is closed.
        var local = Path.Combine(_scratchDirectory, Guid.NewGuid().ToString("N") + ".read");
        Download(NormalizeKey(path), local);
        return new FileStream(
            local, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.DeleteOnClose);
    }

    public Stream OpenWrite(string path)
    {
        // Writers go to the scratch file directly and the object is uploaded on Dispose.
        var localPath = GetLocalWritePath(path);
        // Creating the stream truncates any earlier scratch copy of the same key.
        var inner = new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.Read);
        return new PublishingStream(inner, () => Publish(localPath, path));
    }

    public byte[] ReadAllBytes(string path)
    {
        using var stream = OpenRead(path);
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }

    public void WriteAllBytes(string path, byte[] bytes)
    {
        // The upload follows the local write; if it throws, the bytes exist only in the scratch
        // file.
        var localPath = GetLocalWritePath(path);
        File.WriteAllBytes(localPath, bytes);
        Publish(localPath, path);
    }

    public string ReadAllText(string path, Encoding encoding)
    {
        using var reader = new StreamReader(OpenRead(path), encoding);
        return reader.ReadToEnd();
    }

    public void WriteAllText(string path, string contents, Encoding encoding)
    {
        var localPath = GetLocalWritePath(path);
        File.WriteAllText(localPath, contents, encoding);
        Publish(localPath, path);
    }

    public void Delete(string path)
    {
        // The object is deleted before the scratch copy, so a failing DeleteObject leaves both in
        // place.
        var key = NormalizeKey(path);
        DeleteObject(key);
        var local = LocalPath(key);
        if (File.Exists(local))
        {
            File.Delete(local);
        }
    }

    /// <summary>
    /// The same key always maps to the same scratch file, which readers and writers share.
    /// </summary>
    private string LocalPath(string key)
    {
        // Hash the key for the file name so arbitrary key characters never reach the
        // local file system; keep the extension so format detection still works.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))).ToLowerInvariant();
        // For example, key "in/scan.pdf" becomes 64 lowercase hex characters plus ".pdf". An
        // extension longer than 16 characters, or one with invalid characters, is dropped.
        var extension = Path.GetExtension(key);
        if (extension.Length > 16 || extension.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            extension = string.Empty;
        }

        return Path.Combine(_scratchDirectory, hash + extension);
    }

    private sealed class PublishingStream : Stream
    {
        private readonly Stream _inner;
        private readonly Action _publish;
        private bool _disposed;

        public PublishingStream(Stream inner, Action publish)
        {
            _inner = inner;
            _publish = publish;
        }

        protected override void Dispose(bool disposing)
        {
            // The flag is set before publishing, so a publish that throws is not repeated by a
            // second Dispose.
            if (disposing && !_disposed)
            {
                _disposed = true;
                // The file is closed first so that every written byte is on disk before the upload
                // reads it.
                _inner.Dispose();
                _publish();
            }

            base.Dispose(disposing);
        }

        public override void Flush() => _inner.Flush();

        public override int Read(byte[] buffer, int offset, int count) => _inner.Read(buffer, offset, count);

        public override long Seek(long offset, SeekOrigin origin) => _inner.Seek(offset, origin);

        public override void SetLength(long value) => _inner.SetLength(value);

        public override void Write(byte[] buffer, int offset, int count) => _inner.Write(buffer, offset, count);

        public override bool CanRead => _inner.CanRead;

        public override bool CanSeek => _inner.CanSeek;

        public override bool CanWrite => _inner.CanWrite;

        public override long Length => _inner.Length;

        public override long Position
        {
            get => _inner.Position;
            set => _inner.Position = value;
        }
    }

}
