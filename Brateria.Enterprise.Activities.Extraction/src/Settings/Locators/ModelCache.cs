using System;
using System.IO;
using Brateria.Enterprise.SelectionListModel;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators;

/// <summary>
/// Shares loaded selection-list model snapshots. A snapshot is keyed by its folder and the size and
/// write time of its manifest, so a republished version is loaded afresh.
/// </summary>
public static class ModelCache
{
    private static readonly RetainedResourceCache<ModelSnapshot> Snapshots = new(2);

    public static Lease Acquire(string folder, Action<string>? log = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        var full = Path.GetFullPath(folder);
        var manifest = new FileInfo(Path.Combine(full, "manifest.json"));
        var key = $"{full}|{(manifest.Exists ? manifest.Length : -1)}|{(manifest.Exists ? manifest.LastWriteTimeUtc.Ticks : 0)}";
        return new Lease(Snapshots.Acquire(key, () =>
        {
            log?.Invoke($"Loading selection list model '{full}'.");
            return new ModelSnapshot(full);
        }));
    }

    /// <summary>One use of a cached snapshot; dispose it to hand the snapshot back.</summary>
    public sealed class Lease : IDisposable
    {
        private readonly RetainedResourceCache<ModelSnapshot>.Lease _lease;

        internal Lease(RetainedResourceCache<ModelSnapshot>.Lease lease) => _lease = lease;

        public ModelSnapshot Snapshot => _lease.Resource;

        public void Dispose() => _lease.Dispose();
    }
}
