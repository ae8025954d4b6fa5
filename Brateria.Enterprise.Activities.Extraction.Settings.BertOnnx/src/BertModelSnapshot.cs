/*
 * Loads one model version for classification. The constructor resolves the folder, inspects its
 * contract, hashes the onnx folder, then builds and initialises a private TextClassifierBertOnnx
 * from the settings that BertModelSettings.Load reads. Predict and PredictBatch forward to that
 * classifier, and Dispose releases it, so the owner of a snapshot must dispose it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Activities.Extraction.Settings.BertOnnx
{
    /// <summary>
    /// One loaded version of a ClassBuilder model root: the checked contract of its folder, a hash of
    /// its inference files and an initialised classifier of its own (not the process-wide instance).
    /// </summary>
    public sealed class BertModelSnapshot : IDisposable
    {
        private readonly TextClassifierBertOnnx _classifier;

        public string Folder { get; }
        public string ContentIdentity { get; }
        public string[] ActiveLabels { get; }

        public BertModelSnapshot(string modelRoot, string activeModel, IProgress<ProgressMessage>? progress = null, int processId = 0)
        {
            // A blank activeModel falls back to ActiveModelDirectoryName.
            Folder = ClassBuilderModelLayout.ResolveActiveModelFolder(modelRoot, string.IsNullOrWhiteSpace(activeModel) ? ClassBuilderModelLayout.ActiveModelDirectoryName : activeModel);
            // The contract is inspected before hashing, so a missing file fails with the
            // inspector's message.
            var contract = BertModelContractInspector.InspectActiveModelFolder(Folder);
            ActiveLabels = contract.Labels.ToArray();
            // Changes when any file under onnx is added, removed, renamed or edited; files outside
            // onnx, such as the manifest, do not affect it.
            ContentIdentity = HashFolder(contract.InferenceFolder);
            _classifier = new TextClassifierBertOnnx(BertModelSettings.Load(modelRoot, Folder));
            // The classifier is disposed here because a throwing constructor returns no object for
            // the caller to dispose.
            if (!_classifier.Initialize(progress, processId))
            {
                _classifier.Dispose();
                throw new InvalidOperationException($"The model in '{Folder}' could not be initialised.");
            }
        }

        /// <summary>Loads the native ONNX runtime before any session is created.</summary>
        public static void PreloadNative() => OnnxRuntimeNativeLoader.EnsureLoaded();

        public List<ClassificationResultOnnx> Predict(string text, IProgress<ProgressMessage>? progress = null, int processId = 0)
            => _classifier.ClassifyText(text, progress, processId);

        public List<List<ClassificationResultOnnx>> PredictBatch(IReadOnlyList<string> texts, IProgress<ProgressMessage>? progress = null, int processId = 0)
            => _classifier.ClassifyTexts(texts, progress, processId);

        public void Dispose() => _classifier.Dispose();

        private static string HashFolder(string folder)
        {
            using var sha = SHA256.Create();
            // Ordinal sorting and '/' separators make the hash independent of enumeration order
            // and of the platform's separator. Each file adds its relative path and a newline,
            // then the SHA-256 of its content.
            foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                var name = Encoding.UTF8.GetBytes(Path.GetRelativePath(folder, file).Replace('\\', '/') + "\n");
                sha.TransformBlock(name, 0, name.Length, null, 0);
                var content = SHA256.HashData(File.ReadAllBytes(file));
                sha.TransformBlock(content, 0, content.Length, null, 0);
            }
            // Finalises with an empty block; the result is 64 lowercase hex characters.
            sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
            return Convert.ToHexString(sha.Hash!).ToLowerInvariant();
        }
    }
}
