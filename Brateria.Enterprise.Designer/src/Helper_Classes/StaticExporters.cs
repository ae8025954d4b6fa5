/*
 * Holds one shared KcExporter. InitializeKcExporter creates it on the first call with the given
 * progress sink and cancellation token, and later calls keep the existing instance.
 */
using Brateria.Enterprise.Activities.ExportKc;

namespace Brateria.Enterprise.Designer.Helper_Classes;

using System;

public static class StaticExporters
{
    public static KcExporter ExporterKC { get; set; }

    public static void InitializeKcExporter(IProgress<Brateria.Enterprise.Common.Structures.ProgressMessage> progress,
        System.Threading.CancellationToken ct)
    {
        if (ExporterKC == null)
        {
            ExporterKC = new KcExporter(progress, 0, ct);
        }
    }
}
