/*
 * Produces unit-length text embeddings in-process by running a local ONNX model over tokenizer
 * output. The model file and tokenizer are loaded lazily on the first Embed call under a lock, and
 * that same lock then serialises every inference, so one session and tokenizer serve all callers.
 * Embed prepends the query or passage prefix, clips long inputs, runs the session, and then either
 * takes an already pooled vector or mean-pools token vectors before normalising.
 * EmbeddingProviderFactory picks Ollama or ONNX from the options, and in Auto mode probes
 * availability and disposes providers it rejects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.ML.OnnxRuntime;
using Brateria.Enterprise.Activities.Extraction.Settings.BertOnnx;
using Microsoft.ML.OnnxRuntime.Tensors;
using Tokenizers.DotNet;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators.ContentMatch
{
    /// <summary>
    /// In-process embedding via ONNX Runtime with an e5-style model.
    ///
    /// Model directory must contain a <c>*.onnx</c> file + <c>tokenizer.json</c>.
    /// e5 models require prefixing inputs with a query / passage prefix; the configured prefix is chosen by
    /// the <c>isQuery</c> flag passed to <see cref="Embed"/>.
    /// </summary>
    public sealed class OnnxEmbeddingProvider : IEmbeddingProvider, IDisposable
    {
        private readonly string _modelDir;
        private readonly string _queryPrefix;
        private readonly string _passagePrefix;
        private InferenceSession _session;
        private Tokenizer _tokenizer;
        /// <summary>
        /// Token id appended when an input is clipped, found once during initialisation.
        /// </summary>
        private uint _sep;
        /// <summary>
        /// Set only after the session, tokenizer and separator are all ready, so EnsureInit's
        /// unlocked check can skip the lock once loading has finished.
        /// </summary>
        private bool _init;
        private readonly object _lock = new object();

        public OnnxEmbeddingProvider(string modelDir, string queryPrefix, string passagePrefix)
        {
            _modelDir = modelDir;
            _queryPrefix = queryPrefix ?? "";
            _passagePrefix = passagePrefix ?? "";
        }

        public string Name => "onnx";

        /// <summary>
        /// Checks files only and loads nothing. The directory must exist and hold at least one
        /// .onnx file and a tokenizer.json.
        /// </summary>
        public bool IsAvailable()
        {
            if (string.IsNullOrWhiteSpace(_modelDir) || !System.IO.Directory.Exists(_modelDir)) return false;
            var onnx = System.IO.Directory.GetFiles(_modelDir, "*.onnx").FirstOrDefault();
            if (onnx == null) return false;
            var tok = System.IO.Path.Combine(_modelDir, "tokenizer.json");
            return System.IO.File.Exists(tok);
        }

        private bool EnsureInit()
        {
            // Double-checked: the first test avoids the lock on the common path, and the second
            // stops two threads that both missed it from loading the model twice.
            if (_init) return true;
            lock (_lock)
            {
                if (_init) return true;
                // If files are missing, _init stays false, so every later call checks the disk
                // again and can succeed once the files appear.
                if (!IsAvailable()) return false;
                OnnxRuntimeNativeLoader.EnsureLoaded();
                // With several .onnx files, whichever one GetFiles lists first is loaded.
                var onnx = System.IO.Directory.GetFiles(_modelDir, "*.onnx").First();
                _session = new InferenceSession(onnx, new SessionOptions { LogSeverityLevel = OrtLoggingLevel.ORT_LOGGING_LEVEL_WARNING });
                _tokenizer = new Tokenizer(System.IO.Path.Combine(_modelDir, "tokenizer.json"));
                // e5 / BERT style models nearly always have a trailing SEP after the document; find it by
                // encoding a single token in isolation with the SEP suffix already attached. Cheap one-time check.
                var probe = _tokenizer.Encode("a");
                // The last id of the encoded probe is taken as the separator. An empty encoding
                // leaves it 0.
                _sep = probe.Length > 0 ? probe[^1] : 0;
                _init = true;
                return true;
            }
        }

        public float[] Embed(string text, bool isQuery)
        {
            if (!EnsureInit() || _session == null || _tokenizer == null) return null;
            var prefix = isQuery ? _queryPrefix : _passagePrefix;
            var input = string.IsNullOrEmpty(prefix) ? text : prefix + text;

            // Inference holds the same lock as initialisation, so concurrent Embed calls run one
            // at a time.
            lock (_lock)
            {
                try
                {
                    var ids = _tokenizer.Encode(input);
                    if (ids.Length == 0) return null;
                    // Clamp to BERT positional limit (512) with special tokens.
                    const int MaxLen = 512;
                    // Example: 700 ids become the first 511 ids followed by the separator, 512 in
                    // total, keeping the end marker at the last position.
                    if (ids.Length > MaxLen)
                    {
                        var clipped = new uint[MaxLen];
                        Array.Copy(ids, 0, clipped, 0, MaxLen - 1);
                        clipped[MaxLen - 1] = _sep;
                        ids = clipped;
                    }

                    var seqLen = ids.Length;
                    var inputTensor = new DenseTensor<long>(new[] { 1, seqLen });
                    var maskTensor = new DenseTensor<long>(new[] { 1, seqLen });
                    for (int i = 0; i < seqLen; i++)
                    {
                        inputTensor[0, i] = (long)ids[i];
                        // Every position holds real input with no padding, so the mask is set to 1
                        // throughout.
                        maskTensor[0, i] = 1;
                    }
                    var feeds = new List<NamedOnnxValue>
                    {
                        NamedOnnxValue.CreateFromTensor("input_ids", inputTensor),
                        NamedOnnxValue.CreateFromTensor("attention_mask", maskTensor),
                    };
                    using var results = _session.Run(feeds);
                    // The first output is used: a 2D output is already pooled, a 3D output is mean-pooled.
                    var output = (NamedOnnxValue)results.First();
                    var tensor = output.AsTensor<float>();
                    var dims = tensor.Dimensions;
                    if (dims.Length == 2)
                    {
                        // (1, D): the model already pooled for us (sentence_embedding).
                        int d = dims[1];
                        var vec = new float[d];
                        for (int i = 0; i < d; i++) vec[i] = tensor[0, i];
                        return VectorMath.Normalize(vec);
                    }
                    if (dims.Length == 3)
                    {
                        // (1, L, D): mean-pool with the attention mask (ignore pad tokens).
                        int L = dims[1], D = dims[2];
                        var sum = new float[D];
                        int cnt = 0;
                        for (int i = 0; i < L; i++)
                        {
                            // Positions with mask 0 are left out of the average, and the cnt guard
                            // below prevents dividing by zero.
                            if (maskTensor[0, i] == 0) continue;
                            cnt++;
                            for (int d = 0; d < D; d++) sum[d] += tensor[0, i, d];
                        }
                        if (cnt == 0) cnt = 1;
                        for (int d = 0; d < D; d++) sum[d] /= cnt;
                        return VectorMath.Normalize(sum);
                    }
                    // Any other output rank yields null rather than a guessed vector.
                    return null;
                }
                catch { return null; }
            }
        }

        /// <summary>
        /// Calls Embed once per text, so entries keep input order. A failed text leaves a null
        /// entry instead of shortening the list.
        /// </summary>
        public IReadOnlyList<float[]> EmbedBatch(IReadOnlyList<string> texts, bool isQuery)
        {
            var outs = new List<float[]>(texts.Count);
            foreach (var t in texts) outs.Add(Embed(t, isQuery));
            return outs;
        }

        /// <summary>
        /// Releases the native session and tokenizer only if they were loaded.
        /// </summary>
        public void Dispose()
        {
            _session?.Dispose();
            _tokenizer?.Dispose();
        }
    }

    /// <summary>
    /// Chooses an embedding provider based on <see cref="ContentMatchOptions.EmbeddingBackend"/>. The Auto mode tries
    /// Ollama first (if the daemon is reachable), then falls back to ONNX. <c>None</c> returns null.
    /// </summary>
    public static class EmbeddingProviderFactory
    {
        public static IEmbeddingProvider Create(ContentMatchOptions opt)
        {
            switch (opt.EmbeddingBackend)
            {
                case EmbeddingBackendMode.None:
                    return null;
                case EmbeddingBackendMode.Ollama:
                    return new OllamaEmbeddingProvider(opt.OllamaEndpoint, opt.OllamaModel);
                case EmbeddingBackendMode.Onnx:
                    // Onnx mode returns the provider without calling IsAvailable. Missing model
                    // files only show up later, as null embeddings from Embed.
                    if (string.IsNullOrWhiteSpace(opt.OnnxModelPath)) return null;
                    return new OnnxEmbeddingProvider(opt.OnnxModelPath, opt.EmbedQueryPrefix, opt.EmbedPassagePrefix);
                case EmbeddingBackendMode.Auto:
                default:
                    // Auto tries Ollama first. Each provider that fails its availability check is
                    // disposed before the next is tried, and the result is null when neither is
                    // usable.
                    var ollama = new OllamaEmbeddingProvider(opt.OllamaEndpoint, opt.OllamaModel);
                    if (ollama.IsAvailable()) return ollama;
                    ollama.Dispose();
                    if (!string.IsNullOrWhiteSpace(opt.OnnxModelPath))
                    {
                        var onnx = new OnnxEmbeddingProvider(opt.OnnxModelPath, opt.EmbedQueryPrefix, opt.EmbedPassagePrefix);
                        if (onnx.IsAvailable()) return onnx;
                        onnx.Dispose();
                    }
                    return null;
            }
        }
    }
}
