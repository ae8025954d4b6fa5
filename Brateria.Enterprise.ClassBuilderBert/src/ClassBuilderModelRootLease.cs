/*
 * Gives one process exclusive use of a models folder by holding its lock file open with no sharing
 * for as long as the lease lives. Acquire resolves and creates the folder, opens the lock file,
 * and writes a JSON owner record with the host, machine, process id, time and folder. If another
 * handle already holds the file, the open fails with an IOException, which is rethrown as an
 * InvalidOperationException. Dispose closes the stream, which releases the lock, but it does not
 * delete the file.
 */
using System.Text;
using System.Text.Json;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.ClassBuilderBert;

/// <summary>
/// Process-lifetime ownership of a ClassBuilder models folder, held through an exclusive lock file.
/// Only one ClassBuilder host may manage the folder at a time.
/// </summary>
public sealed class ClassBuilderModelRootLease : IDisposable
{
    public const string LockFileName = ".classbuilder.lock";
    /// <summary>
    /// Set to null on dispose so the stream is closed only once.
    /// </summary>
    private FileStream? _stream;

    private ClassBuilderModelRootLease(
        string modelsFolder, string lockFilePath, string hostName, FileStream stream)
    {
        ModelsFolder = modelsFolder;
        LockFilePath = lockFilePath;
        HostName = hostName;
        _stream = stream;
    }

    public string ModelsFolder { get; }
    public string LockFilePath { get; }
    public string HostName { get; }

    public static ClassBuilderModelRootLease Acquire(string modelsFolder, string hostName)
    {
        if (string.IsNullOrWhiteSpace(modelsFolder))
            throw new ArgumentException("A ClassBuilder models folder is required.", nameof(modelsFolder));
        if (string.IsNullOrWhiteSpace(hostName))
            throw new ArgumentException("A ClassBuilder host name is required.", nameof(hostName));

        // The folder is trimmed and made absolute, with relative paths resolved against the
        // current directory, so the lock path and messages use the absolute form.
        var fullModelsFolder = Path.GetFullPath(modelsFolder.Trim());
        Directory.CreateDirectory(fullModelsFolder);
        var lockFilePath = Path.Combine(fullModelsFolder, LockFileName);
        FileStream stream;
        try
        {
            // No FileShare.Delete, ReadWrite, or Write: the OS lock belongs to this process and releases on exit.
            stream = new FileStream(
                lockFilePath,
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.None,
                bufferSize: 4096,
                options: FileOptions.None);
        }
        catch (IOException exception)
        {
            throw new InvalidOperationException(
                $"ClassBuilder models folder '{fullModelsFolder}' is already managed by another host. " +
                $"Lock: '{lockFilePath}'.",
                exception);
        }

        try
        {
            var owner = JsonSerializer.Serialize(
                new
                {
                    Version = 1,
                    Host = hostName.Trim(),
                    MachineName = Environment.MachineName,
                    ProcessId = Environment.ProcessId,
                    AcquiredUtc = DateTimeOffset.UtcNow,
                    ModelsFolder = fullModelsFolder
                },
                new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true });
            var bytes = Encoding.UTF8.GetBytes(owner);
            // Truncating first stops a longer earlier owner record from leaving trailing bytes
            // after the new JSON. The record is then flushed to disk, and the position is rewound.
            stream.SetLength(0);
            stream.Write(bytes);
            stream.Flush(flushToDisk: true);
            stream.Position = 0;
            return new ClassBuilderModelRootLease(
                fullModelsFolder, lockFilePath, hostName.Trim(), stream);
        }
        catch
        {
            // Acquisition failed before ownership was returned to the caller.
            stream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Interlocked.Exchange swaps in null atomically, so repeated or concurrent Dispose calls close
    /// the stream at most once.
    /// </summary>
    public void Dispose() => Interlocked.Exchange(ref _stream, null)?.Dispose();
}
