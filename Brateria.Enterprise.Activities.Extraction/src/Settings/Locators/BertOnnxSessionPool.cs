using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Brateria.Enterprise.Activities.Extraction.Settings.BertOnnx;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators;

/// <summary>
/// Shares initialised BERT ONNX classifiers between ClassLocator runs. The key holds every option
/// and the size and write time of each file in the ONNX folder, so a replaced model gets a new
/// session.
/// </summary>
internal static class BertOnnxSessionPool
{
    private static readonly RetainedResourceCache<TextClassifierBertOnnx> Sessions = new(2);

    public static RetainedResourceCache<TextClassifierBertOnnx>.Lease Acquire(
        TextClassifierOnnxOptions options, IProgress<ProgressMessage> progress, int processId)
    {
        ArgumentNullException.ThrowIfNull(options);
        var folder = Path.GetFullPath(options.LocalModelPath);
        var files = Directory.Exists(folder)
            ? string.Join("|", Directory.EnumerateFiles(folder).OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => new FileInfo(f)).Select(f => $"{f.Name}:{f.Length}:{f.LastWriteTimeUtc.Ticks}"))
            : "";
        var key = folder + "|" + files + "|" + JsonSerializer.Serialize(options, options.GetType());
        return Sessions.Acquire(key, () =>
        {
            var classifier = new TextClassifierBertOnnx(options);
            if (!classifier.Initialize(progress, processId))
            {
                classifier.Dispose();
                throw new InvalidOperationException($"The ONNX classifier in '{folder}' could not be initialised.");
            }
            return classifier;
        });
    }
}
