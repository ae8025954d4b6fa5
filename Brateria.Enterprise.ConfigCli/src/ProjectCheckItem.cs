using System;
using Brateria.Enterprise.Activities.Routing.Settings;

namespace Brateria.Enterprise.ConfigCli;

public static partial class Program
{
    /// <summary>
    /// One linked project as project-check reports it: the link, the path it resolves to and the
    /// header read from that configuration.
    /// </summary>
    private sealed class ProjectCheckItem
    {
        public Project Project = null!;
        public string? ResolvedPath;
        public bool Exists;
        public Guid? ConfigId;
        public string? Version;
        public bool Valid;
        public string? Error;
    }
}
