/*
 * Classifies document text with a BERT-style ONNX sequence-classification model and turns the
 * model's scores into a ranked list of labels with a confidence decision. Initialize loads a model
 * directory once: the first *.onnx file, tokenizer.json, and the label map and pad id from
 * config.json. ClassifyTexts prepares and tokenizes each text, cuts it into token windows
 * according to the configured window strategy, and runs all windows in mixed batches through one
 * shared InferenceSession. It then pools each document's window logits and converts them into
 * sorted probabilities. A process-wide, reference-counted instance comes from GetInstance and is
 * torn down by ReleaseInstance, ForceShutdown or Dispose. The static _lock guards lifetime and
 * initialization, and _inferenceLock serializes tokenization, inference and disposal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using Tokenizers.DotNet;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Activities.Extraction.Settings.BertOnnx
{
    /// <summary>
    /// Callers either share the singleton from GetInstance or construct a private instance. Both
    /// kinds must be initialized before classifying, either explicitly or lazily through
    /// ClassifyTexts.
    /// </summary>
    public class TextClassifierBertOnnx : IDisposable
    {
        /// <summary>
        /// Under the UnknownClass strategies this label stands for "none of the known classes". It
        /// is exempt from active-label masking, and it is always removed from the returned list.
        /// </summary>
        private const string UnknownLabel = "__unknown__";
        private static readonly object _lock = new();
        /// <summary>
        /// The shared instance and its reference count are read and written only under _lock. Each
        /// GetInstance call adds one reference, and each ReleaseInstance call removes one.
        /// </summary>
        private static TextClassifierBertOnnx? _instance;
        private static int _referenceCount = 0;
        private readonly TextClassifierOnnxOptions _options;

        private InferenceSession? _session;
        private Tokenizer? _tokenizer;
        private Dictionary<int, string>? _id2Label;
        /// <summary>
        /// The special-token ids are derived from the tokenizer during Initialize. The pad id comes
        /// from config.json and is 0 when config.json is absent.
        /// </summary>
        private uint _clsTokenId;
        private uint _sepTokenId;
        private long _padTokenId;
        private bool _isInitialized;
        private bool _disposed;
        public string ModelVersion => _options.ModelVersion;

        private const int MaxLen = 512;
        /// <summary>
        /// This is the number of content tokens per window, kept between 32 and 510 so that CLS,
        /// the content and SEP never exceed MaxLen. For example, a ChunkTokens value of 1000
        /// becomes 510, and a value of 10 becomes 32.
        /// </summary>
        private int ChunkBody => Math.Clamp(_options.ChunkTokens, 32, MaxLen - 2);

        // A single native ONNX InferenceSession is NOT thread-safe. Concurrent
        // Run() calls against the same session crash inside the runtime
        // (access violation in onnxruntime.dll during tensor tracing), and
        // concurrent Tokenizers.DotNet Encode() calls corrupt native memory too.
        // The singleton instance is process-wide and shared by every concurrent
        // classification request, so serialization must be global — a named
        // server mutex cannot provide that, it is a cross-process lock.
        private readonly object _inferenceLock = new();

        /// <summary>
        /// The constructor only stores the options. Nothing native is loaded until Initialize runs.
        /// </summary>
        public TextClassifierBertOnnx(TextClassifierOnnxOptions? options)
        {
            _options = options ?? new TextClassifierOnnxOptions();
        }

        /// <summary>
        /// Only the first caller's options take effect, because later calls return the existing
        /// instance and ignore their argument. Every call must be balanced by ReleaseInstance or
        /// Dispose, or the instance is never freed.
        /// </summary>
        public static TextClassifierBertOnnx GetInstance(TextClassifierOnnxOptions? options = null)
        {
            lock (_lock)
            {
                _instance ??= new TextClassifierBertOnnx(options ?? new TextClassifierOnnxOptions());
                _referenceCount++;
                return _instance;
            }
        }

        /// <summary>
        /// The method holds the static _lock, so concurrent first callers load the model only once.
        /// Missing files and exceptions are reported through progress and produce false instead of
        /// throwing, and a later call can retry.
        /// </summary>
        public bool Initialize(IProgress<ProgressMessage>? progress = null, int processId = 0)
        {
            lock (_lock)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);

                if (_isInitialized)
                    return true;

                try
                {
                    if (string.IsNullOrEmpty(_options.LocalModelPath) || !Directory.Exists(_options.LocalModelPath))
                    {
                        progress?.Report(new ProgressMessage(
                            $"Onnx model not found at: {_options.LocalModelPath}",
                            processId,
                            ProgressTypes.Error));
                        return false;
                    }

                    // If several .onnx files are present, the one used is whichever GetFiles
                    // happens to list first.
                    var modelFile = new DirectoryInfo(_options.LocalModelPath).GetFiles("*.onnx").FirstOrDefault();
                    if (modelFile == null)
                    {
                        progress?.Report(new ProgressMessage(
                            $"No Onnx model file found in directory: {_options.LocalModelPath}",
                            processId,
                            ProgressTypes.Error));
                        return false;
                    }

                    var tokenizerPath = Path.Combine(_options.LocalModelPath, "tokenizer.json");
                    if (!File.Exists(tokenizerPath))
                    {
                        progress?.Report(new ProgressMessage(
                            $"Tokenizer file not found: {tokenizerPath}",
                            processId,
                            ProgressTypes.Error));
                        return false;
                    }

                    // The native runtime has to be loaded before the first InferenceSession is
                    // constructed.
                    OnnxRuntimeNativeLoader.EnsureLoaded();
                    var sessionOptions = CreateSessionOptions();
                    try
                    {
                        _session = new InferenceSession(modelFile.FullName, sessionOptions);
                    }
                    finally
                    {
                        // Only options that this class created are disposed here. SessionOptions
                        // supplied through the options object remain owned by the caller.
                        if (_options.SessionOptions is null)
                            sessionOptions.Dispose();
                    }
                    if (_options.VerboseLogging)
                        progress?.Report(new ProgressMessage($"Onnx session created for model: {modelFile.Name}", processId, ProgressTypes.Normal));
                    _tokenizer = new Tokenizer(tokenizerPath);

                    // The tokenizer is expected to wrap its output in special tokens, so encoding
                    // a one-character string yields [CLS, …, SEP]. The first and last ids are
                    // those markers, which StripSpecialTokens removes and RunWindowBatch adds
                    // back.
                    var clsTokens = _tokenizer.Encode("a");
                    _clsTokenId = clsTokens[0];
                    _sepTokenId = clsTokens[^1];
                    _id2Label = LoadId2Label(_options.LocalModelPath);
                    _padTokenId = LoadPadTokenId(_options.LocalModelPath);

                    // A missing or empty label map is not an error. Result labels then fall back
                    // to LABEL_N, using the output index.
                    if (_id2Label is null || _id2Label.Count == 0)
                    {
                        if (_options.VerboseLogging)
                            progress?.Report(new ProgressMessage(
                                "No id2label mapping found in config.json, labels will use LABEL_N format",
                                processId,
                                ProgressTypes.Normal));
                    }

                    // This flag is set only after every step has succeeded, so any failure leaves
                    // the instance uninitialized and retryable.
                    _isInitialized = true;

                    if (_options.VerboseLogging)
                        progress?.Report(new ProgressMessage(
                            "TextClassifierBertOnnx initialized successfully",
                            processId,
                            ProgressTypes.Normal));
                    return true;
                }
                catch (Exception ex)
                {
                    progress?.Report(new ProgressMessage(
                        $"Failed to initialize TextClassifierBertOnnx: {ex.Message}",
                        processId,
                        ProgressTypes.Error));
                    return false;
                }
            }
        }

        /// <summary>
        /// Runs a one-element batch and returns its single result list.
        /// </summary>
        public List<ClassificationResultOnnx> ClassifyText(string text, IProgress<ProgressMessage>? progress = null, int processId = 0)
        {
            return ClassifyTexts([text], progress, processId)[0];
        }

        /// <summary>
        /// Returns one list per input, in input order. A text that is blank, or that yields no
        /// content tokens, gets an empty list.
        /// </summary>
        public List<List<ClassificationResultOnnx>> ClassifyTexts(IReadOnlyList<string> texts, IProgress<ProgressMessage>? progress = null, int processId = 0)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (!_isInitialized && !Initialize(progress, processId))
                throw new InvalidOperationException("TextClassifierBertOnnx is not initialized");
            if (_session is null || _tokenizer is null)
                throw new InvalidOperationException("Onnx session or tokenizer is not initialized");

            lock (_inferenceLock)
            {
                // This check is repeated inside the lock because DisposeInternal sets _disposed
                // while holding the same lock, so a disposal that finished while this call waited
                // is caught here.
                ObjectDisposedException.ThrowIf(_disposed, this);
                try
                {
                // Every document starts with an empty list, so skipped documents still have a slot
                // at their own index.
                var results = texts.Select(_ => new List<ClassificationResultOnnx>()).ToList();
                // Windows from all documents are flattened into one list, and each is tagged with
                // its document index so that batches can span documents.
                var requests = new List<(int DocumentIndex, uint[] Window)>();
                for (var documentIndex = 0; documentIndex < texts.Count; documentIndex++)
                {
                    if (string.IsNullOrWhiteSpace(texts[documentIndex]))
                        continue;
                    var windows = CreateContentWindows(texts[documentIndex]);
                    requests.AddRange(windows.Select(window => (documentIndex, window)));
                }
                if (requests.Count == 0)
                    return results;
                var documentLogits = texts.Select(_ => new List<float[]>()).ToArray();
                // The batch size is clamped to the range 1–64. For example, 70 windows with a
                // batch size of 32 run as batches of 32, 32 and 6.
                var batchSize = Math.Clamp(_options.InferenceBatchSize, 1, 64);
                for (var offset = 0; offset < requests.Count; offset += batchSize)
                {
                    var chunk = requests.Skip(offset).Take(batchSize).ToArray();
                    // Rows of logitsBatch come back in the same order as chunk, which is what lets
                    // row i be attributed to chunk[i].DocumentIndex.
                    var logitsBatch = RunWindowBatch(chunk.Select(item => item.Window).ToArray());
                    for (var i = 0; i < chunk.Length; i++)
                    {
                        var index = chunk[i].DocumentIndex;
                        documentLogits[index].Add(logitsBatch[i]);
                    }
                }
                for (var index = 0; index < texts.Count; index++)
                {
                    if (documentLogits[index].Count == 0)
                        continue;
                    results[index] = BuildClassificationResults(PoolDocumentLogits(documentLogits[index]));
                }
                return results;
                }
                catch (Exception ex)
                {
                    progress?.Report(new ProgressMessage(
                        $"Classification error: {ex.Message}",
                        processId,
                        ProgressTypes.Error));
                    // The failure has already been reported through progress, and it is rethrown
                    // wrapped, with the original exception kept as the inner exception.
                    throw new InvalidOperationException($"Failed to classify text batch: {ex.Message}", ex);
                }
            }
        }

        /// <summary>
        /// The method modifies the pooled logits array in place through masking and temperature
        /// scaling.
        /// </summary>
        private List<ClassificationResultOnnx> BuildClassificationResults(float[] meanLogits)
        {
            var labelCount = meanLogits.Length;
            var keepUnknown = _options.UnknownStrategy.Equals("UnknownClass", StringComparison.OrdinalIgnoreCase) || _options.UnknownStrategy.Equals("UnknownClassEnergy", StringComparison.OrdinalIgnoreCase);
            // Labels that are mapped but missing from ActiveLabels get a logit of -1e9, so softmax
            // gives them practically zero probability. Output indexes with no mapping are never
            // masked, and the unknown label survives when keepUnknown is set.
            if (_options.ActiveLabels is { Count: > 0 } && _id2Label is not null)
            {
                for (var index = 0; index < meanLogits.Length; index++)
                {
                    if (_id2Label.TryGetValue(index, out var activeLabel)
                        && !_options.ActiveLabels.Contains(activeLabel)
                        && (!keepUnknown || !string.Equals(activeLabel, UnknownLabel, StringComparison.Ordinal)))
                        meanLogits[index] = -1e9f;
                }
            }

            // Each logit is divided by the temperature. A BestT of 2 halves every logit and
            // flattens the distribution, while values of 0 or less, or exactly 1, leave the logits
            // unchanged.
            if (_options.BestT > 0 && _options.BestT != 1)
            {
                var temperature = (float)_options.BestT;
                for (var index = 0; index < meanLogits.Length; index++)
                    meanLogits[index] /= temperature;
            }

            // Energy is taken after masking and scaling. It is the score for EnergyOnly and the
            // gate used by the Energy strategies.
            var energy = LogSumExp(meanLogits);
            var probabilities = Softmax(meanLogits);
            var topIndex = Enumerable.Range(0, labelCount).OrderByDescending(index => probabilities[index]).First();
            // Margin is the top probability minus the runner-up probability. For example,
            // probabilities of 0.7, 0.2 and 0.1 give a margin of 0.5. With a single label, the
            // margin equals the top probability.
            var secondIndex = Enumerable.Range(0, labelCount).Where(index => index != topIndex).OrderByDescending(index => probabilities[index]).FirstOrDefault();
            var margin = probabilities[topIndex] - (labelCount > 1 ? probabilities[secondIndex] : 0f);
            var topLabel = _id2Label is not null && _id2Label.TryGetValue(topIndex, out var label) ? label : $"LABEL_{topIndex}";
            // When the unknown label wins under an UnknownClass strategy, the whole document
            // yields no results.
            if (keepUnknown && topLabel.Equals(UnknownLabel, StringComparison.Ordinal))
                return [];
            var (isConfident, decisionScore, threshold, thresholdKind) = EvaluateConfidence(topLabel, probabilities[topIndex], margin, energy);

            // Every label except the unknown one is returned, sorted by probability. Only the top
            // label can be marked confident, and every entry carries the same decision score,
            // threshold and threshold kind.
            return Enumerable.Range(0, labelCount)
                .OrderByDescending(index => probabilities[index])
                .Where(index => _id2Label is null || !_id2Label.TryGetValue(index, out var resultLabel) || !string.Equals(resultLabel, UnknownLabel, StringComparison.Ordinal))
                .Select(index => new ClassificationResultOnnx(
                    _id2Label is not null && _id2Label.TryGetValue(index, out var resultLabel)
                        ? resultLabel
                        : $"LABEL_{index}",
                    probabilities[index],
                    index == topIndex & isConfident,
                    decisionScore,
                    threshold,
                    thresholdKind))
                .ToList();
        }

        /// <summary>
        /// Classifies the whole text and keeps the first topN entries of the already sorted list.
        /// </summary>
        public List<ClassificationResultOnnx> GetTopPredictions(
            string text,
            int topN = 3,
            IProgress<ProgressMessage>? progress = null,
            int processId = 0)
        {
            var results = ClassifyText(text, progress, processId);
            return results.Take(topN).ToList();
        }

        public static void ReleaseInstance(IProgress<ProgressMessage>? progress = null, int processId = 0)
        {
            lock (_lock)
            {
                // Decrements the reference count under _lock, which GetInstance also holds when it
                // increments the count.
                _referenceCount--;
                // Disposes when the last reference is released. Resetting to zero absorbs extra
                // releases, also those that come after ForceShutdown.
                if (_referenceCount <= 0)
                {
                    _instance?.DisposeInternal(progress, processId);
                    _instance = null;
                    _referenceCount = 0;
                }
            }
        }

        /// <summary>
        /// Disposes the shared instance no matter how many references are outstanding. Any later
        /// ReleaseInstance calls then find no instance and only reset the count.
        /// </summary>
        public static void ForceShutdown(IProgress<ProgressMessage>? progress = null, int processId = 0)
        {
            lock (_lock)
            {
                if (_instance is not null)
                {
                    _instance.DisposeInternal(progress, processId);
                    _instance = null;
                    _referenceCount = 0;
                }
            }
        }

        /// <summary>
        /// Removes at most one leading CLS and one trailing SEP. For example, [CLS, a, b, SEP]
        /// becomes [a, b], and a bare [CLS] becomes an empty array.
        /// </summary>
        private uint[] StripSpecialTokens(uint[] tokenIds)
        {
            if (tokenIds.Length == 0)
                return tokenIds;

            var start = 0;
            var end = tokenIds.Length;
            if (tokenIds[0] == _clsTokenId)
                start = 1;
            if (end > start && tokenIds[end - 1] == _sepTokenId)
                end--;

            return tokenIds[start..end];
        }

        /// <summary>
        /// Returns the token windows to classify for one text, with special tokens excluded. An
        /// empty list means the document contributes nothing.
        /// </summary>
        private List<uint[]> CreateContentWindows(string text)
        {
            if (_tokenizer is null)
                return [];
            // All windowing, including the page splitting below, works on the cleaned text rather
            // than the raw input.
            text = ClassificationTextRecipe.Prepare(text, _options.Cleanup);
            var contentTokens = StripSpecialTokens(_tokenizer.Encode(text));
            if (contentTokens.Length == 0)
                return [];
            // A short document is returned as a single window. The exception is the two page
            // strategies, which always split into pages.
            if (contentTokens.Length <= ChunkBody && _options.WindowStrategy is not ("FirstPage" or "ContentAware3"))
                return [contentTokens];

            // A null strategy selects the legacy chunking at the end of the method. Any name that
            // no branch below matches also ends up there.
            var strategy = _options.WindowStrategy?.Trim() ?? "LegacyChunks";
            if (strategy is "FirstPage" or "ContentAware3")
            {
                // The text is split on [PAGEn] markers, and pages that are blank after the split
                // are discarded.
                var pages = Regex.Split(text, @"\[PAGE\d+\]", RegexOptions.IgnoreCase)
                    .Where(page => !string.IsNullOrWhiteSpace(page))
                    .Select(page => page.Trim())
                    .ToArray();
                if (pages.Length == 0)
                    return [];
                // FirstPage keeps only page 0. ContentAware3 keeps page 0 plus the two other pages
                // with the highest ContentScore, breaking ties by the earlier page, and returns
                // them in page order. For example, if pages 1–4 score 3, 9, 9 and 1, the result is
                // pages 0, 2 and 3.
                var pageIndexes = strategy == "FirstPage"
                    ? new[] { 0 }
                    : Enumerable.Range(1, pages.Length - 1)
                        .OrderByDescending(index => ClassificationTextRecipe.ContentScore(pages[index]))
                        .ThenBy(index => index)
                        .Take(2)
                        .Concat(new[] { 0 })
                        .Distinct()
                        .Order()
                        .ToArray();
                // Each chosen page contributes only its first ChunkBody tokens.
                return UniqueWindows(pageIndexes
                    .Select(index => StripSpecialTokens(_tokenizer.Encode(pages[index])))
                    .Select(tokens => tokens[..Math.Min(tokens.Length, ChunkBody)]));
            }

            // Sliding3 produces up to three overlapping windows. For example, with a ChunkBody of
            // 510 and an overlap of 64, the stride is 446, so 1000 tokens give windows starting at
            // 0, 446 and 892, and the last one holds 108 tokens.
            if (strategy == "Sliding3")
            {
                // Capping the overlap at ChunkBody - 1 keeps the stride at 1 or more.
                var overlap = Math.Clamp(_options.ChunkOverlap, 0, ChunkBody - 1);
                var stride = ChunkBody - overlap;
                return UniqueWindows(Enumerable.Range(0, Math.Min(3, (contentTokens.Length + stride - 1) / stride))
                    .Select(index => contentTokens[(index * stride)..Math.Min((index * stride) + ChunkBody, contentTokens.Length)]));
            }
            // Takes the first ChunkBody tokens. This branch is reached only when the content is
            // longer than ChunkBody, so the slice is always full.
            if (strategy.Equals("Head512", StringComparison.OrdinalIgnoreCase))
                return [contentTokens[..ChunkBody]];
            if (strategy.Equals("HeadTail", StringComparison.OrdinalIgnoreCase))
            {
                // This splits one window between the start and the end of the document. For
                // example, a ChunkBody of 33 gives a 16-token head and a 17-token tail. Because
                // the content is longer than ChunkBody here, the two parts never overlap.
                var head = ChunkBody / 2;
                var tail = ChunkBody - head;
                return [[.. contentTokens[..head], .. contentTokens[^tail..]]];
            }

            if (strategy.Equals("PageAware2", StringComparison.OrdinalIgnoreCase))
            {
                var lineagePages = Regex.Split(text, @"\[PAGE\d+\]", RegexOptions.IgnoreCase)
                    .Where(page => !string.IsNullOrWhiteSpace(page)).Take(2).ToArray();
                // PageAware2 keeps the first two pages. With fewer than two pages, or no tokens on
                // either, it falls through to the Uniform3 windows below.
                if (lineagePages.Length >= 2)
                {
                    var windows = lineagePages.Select(page => StripSpecialTokens(_tokenizer.Encode(page.Trim())))
                        .Where(tokens => tokens.Length > 0).Select(tokens => tokens[..Math.Min(tokens.Length, ChunkBody)]).ToList();
                    if (windows.Count > 0) return UniqueWindows(windows);
                }
            }
            if (strategy.Equals("FirstTwoLast", StringComparison.OrdinalIgnoreCase))
            {
                var pages = Regex.Split(text, @"\[PAGE\d+\]", RegexOptions.IgnoreCase).Where(page => !string.IsNullOrWhiteSpace(page)).ToArray();
                // FirstTwoLast keeps the first two pages, plus the last page when there are more
                // than two. Otherwise it falls through to the Uniform3 windows, as PageAware2
                // does.
                if (pages.Length >= 2)
                {
                    var selected = pages.Take(2).Concat(pages.Length > 2 ? new[] { pages[^1] } : Array.Empty<string>()).ToList();
                    var windows = selected.Select(page => StripSpecialTokens(_tokenizer.Encode(page.Trim())))
                        .Where(tokens => tokens.Length > 0).Select(tokens => tokens[..Math.Min(tokens.Length, ChunkBody)]).ToList();
                    if (windows.Count > 0) return UniqueWindows(windows);
                }
            }
            if (strategy.Equals("Uniform3", StringComparison.OrdinalIgnoreCase)
                || strategy.Equals("RandomWindowTrain", StringComparison.OrdinalIgnoreCase)
                || strategy.Equals("PageAware2", StringComparison.OrdinalIgnoreCase)
                || strategy.Equals("FirstTwoLast", StringComparison.OrdinalIgnoreCase))
            {
                // This branch takes full windows at the start, the middle and the end. For
                // example, 1200 tokens with a ChunkBody of 510 give a maxStart of 690 and starts
                // of 0, 345 and 690. A maxStart of 0 or less cannot occur here because short
                // content returned earlier.
                var maxStart = contentTokens.Length - ChunkBody;
                var starts = new[] { 0, maxStart / 2, maxStart };
                return UniqueWindows(starts.Select(start => contentTokens[start..(start + ChunkBody)]));
            }
            if (strategy.Equals("Uniform5", StringComparison.OrdinalIgnoreCase))
            {
                // The starts use integer division, so a maxStart of 690 gives starts of 0, 172,
                // 345, 517 and 690.
                var maxStart = contentTokens.Length - ChunkBody;
                var starts = new[] { 0, maxStart / 4, maxStart / 2, (maxStart * 3) / 4, maxStart };
                return UniqueWindows(starts.Select(start => contentTokens[start..(start + ChunkBody)]));
            }

            // Legacy chunk logic is retained for existing deployments/checkpoints.
            var totalRequiredChunks = Math.Max(1, (int)Math.Ceiling(contentTokens.Length / (double)ChunkBody));
            // Legacy mode takes consecutive, non-overlapping chunks from the start, capped by
            // InferenceChunks (at least 1). For example, 1200 tokens with a ChunkBody of 510 need
            // 3 chunks. With InferenceChunks set to 2, only tokens 0–1019 are classified.
            var chunkCount = Math.Min(Math.Max(1, _options.InferenceChunks), totalRequiredChunks);
            var chunks = new List<uint[]>(chunkCount);
            for (var chunkIndex = 0; chunkIndex < chunkCount; chunkIndex++)
            {
                var start = chunkIndex * ChunkBody;
                var end = Math.Min(start + ChunkBody, contentTokens.Length);
                chunks.Add(contentTokens[start..end]);
            }
            return chunks;
        }

        /// <summary>
        /// Drops empty windows and exact duplicate token sequences, keeping first occurrences in
        /// their original order. Duplicates can arise when windows coincide, such as identical
        /// pages or a maxStart of 1.
        /// </summary>
        private static List<uint[]> UniqueWindows(IEnumerable<uint[]> windows)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var unique = new List<uint[]>();
            foreach (var window in windows)
            {
                if (window.Length == 0)
                    continue;
                var key = string.Join(',', window);
                if (seen.Add(key))
                    unique.Add(window);
            }
            return unique;
        }

        /// <summary>
        /// Combines the per-window logits of one document. A single window is returned as the same
        /// array, with no copy. The label count comes from the first window, since every row comes
        /// from the same model output.
        /// </summary>
        private float[] PoolDocumentLogits(IReadOnlyList<float[]> windows)
        {
            if (windows.Count == 1)
                return windows[0];
            var labelCount = windows[0].Length;
            var pooled = new float[labelCount];
            var strategy = _options.DocumentPooling?.Trim() ?? "MeanLogits";
            for (var label = 0; label < labelCount; label++)
            {
                if (strategy.Equals("MaxLogits", StringComparison.OrdinalIgnoreCase))
                    pooled[label] = windows.Max(window => window[label]);
                else if (strategy.Equals("LogMeanExp", StringComparison.OrdinalIgnoreCase))
                {
                    // LogMeanExp computes max + log(mean(exp(x - max))), which avoids overflow.
                    // For example, logits of 2 and 0 pool to about 2 + log(0.568), or about 1.43.
                    var maximum = windows.Max(window => window[label]);
                    var sum = windows.Sum(window => Math.Exp(Math.Clamp(window[label] - maximum, -50f, 50f)));
                    pooled[label] = maximum + (float)Math.Log(sum / windows.Count);
                }
                else
                {
                    // The default is a plain mean, and so is any name that none of the branches
                    // matches. FirstWindowWeightedMean weights window 0 by FirstWindowWeight. For
                    // example, with a weight of 3 and logits of 4 and 0, the result is (12 + 0) /
                    // 4 = 3.
                    double weightedSum = 0, weight = 0;
                    for (var index = 0; index < windows.Count; index++)
                    {
                        var windowWeight = strategy.Equals("FirstWindowWeightedMean", StringComparison.OrdinalIgnoreCase) && index == 0
                            ? _options.FirstWindowWeight
                            : 1d;
                        weightedSum += windows[index][label] * windowWeight;
                        weight += windowWeight;
                    }
                    pooled[label] = (float)(weightedSum / weight);
                }
            }
            return pooled;
        }

        /// <summary>
        /// Decides whether the top label is accepted, and returns the score, threshold and
        /// description that were used. Each optional gate can only turn the decision from confident
        /// to not confident.
        /// </summary>
        private (bool IsConfident, double DecisionScore, double? Threshold, string ThresholdKind) EvaluateConfidence(
            string topLabel,
            double confidence,
            double margin,
            double energy)
        {
            // EnergyOnly scores by energy alone, and no configured energy threshold means the
            // result is never confident. A per-label margin is consulted only when
            // UsePerTypeThresholds is set, and when neither a per-label nor a global margin
            // exists, the result is not confident.
            if (_options.UnknownStrategy.Equals("EnergyOnly", StringComparison.OrdinalIgnoreCase))
            {
                var energyThreshold = _options.EnergyThreshold;
                var isEnergyConfident = energyThreshold.HasValue && energy >= energyThreshold.Value;
                var kind = "global-energy";
                if (_options.UseMarginThresholds)
                {
                    double? marginThreshold = _options.UsePerTypeThresholds && _options.PerLabelMarginThresholds.TryGetValue(topLabel, out var perLabelMargin) ? perLabelMargin : null;
                    marginThreshold ??= _options.GlobalMarginThreshold;
                    isEnergyConfident = isEnergyConfident && marginThreshold.HasValue && margin >= marginThreshold.Value;
                    kind += "+margin";
                }
                if (_options.UseErrorGuard && _options.PerLabelErrorGuardThresholds.TryGetValue(topLabel, out var guardThreshold) && guardThreshold.HasValue)
                {
                    isEnergyConfident = isEnergyConfident && confidence > guardThreshold.Value;
                    kind += "+error-guard";
                }
                return (isEnergyConfident, energy, energyThreshold, kind);
            }

            // In the softmax path, a per-label threshold wins when one exists, and otherwise the
            // global threshold is used. The kind string records which of the two applied.
            double? threshold;
            string thresholdKind;
            if (_options.UsePerTypeThresholds)
            {
                _options.PerLabelThresholds.TryGetValue(topLabel, out threshold);
                if (threshold.HasValue)
                {
                    thresholdKind = "per-type-softmax";
                }
                else
                {
                    threshold = _options.GlobalThreshold;
                    thresholdKind = "global-softmax-fallback";
                }
            }
            else
            {
                threshold = _options.GlobalThreshold;
                thresholdKind = "global-softmax";
            }

            // A threshold of null makes the result unconfident rather than accepting everything.
            var isConfident = threshold.HasValue && confidence >= threshold.Value;
            if (_options.UnknownStrategy.Equals("Energy", StringComparison.OrdinalIgnoreCase)
                || _options.UnknownStrategy.Equals("UnknownClassEnergy", StringComparison.OrdinalIgnoreCase))
            {
                isConfident = isConfident && _options.EnergyThreshold.HasValue && energy >= _options.EnergyThreshold.Value;
                thresholdKind += "+global-energy";
            }

            if (_options.UseMarginThresholds)
            {
                double? marginThreshold = null;
                if (_options.UsePerTypeThresholds)
                    _options.PerLabelMarginThresholds.TryGetValue(topLabel, out marginThreshold);
                marginThreshold ??= _options.GlobalMarginThreshold;
                isConfident = isConfident && marginThreshold.HasValue && margin >= marginThreshold.Value;
                thresholdKind += "+margin";
            }

            // The error guard requires a strictly greater confidence, unlike the other thresholds,
            // which accept equality.
            if (_options.UseErrorGuard && _options.PerLabelErrorGuardThresholds.TryGetValue(topLabel, out var errorGuardThreshold) && errorGuardThreshold.HasValue)
            {
                isConfident = isConfident && confidence > errorGuardThreshold.Value;
                thresholdKind += "+error-guard";
            }

            return (isConfident, confidence, threshold, thresholdKind);
        }

        /// <summary>
        /// Computes log(sum(exp(x))) stably by subtracting the maximum. Differences are clamped to
        /// ±50, so logits masked to -1e9 contribute about exp(-50) instead of underflowing.
        /// </summary>
        private static double LogSumExp(IReadOnlyList<float> values)
        {
            double maximum = values.Max();
            if (double.IsNegativeInfinity(maximum))
                return maximum;
            var sum = 0d;
            for (var index = 0; index < values.Count; index++)
                sum += Math.Exp(Math.Clamp(values[index] - maximum, -50d, 50d));
            return maximum + Math.Log(sum);
        }

        /// <summary>
        /// Builds a padded [windows, longest + 2] batch. For example, windows of length 3 and 5
        /// give a width of 7. The shorter row then holds CLS at column 0, content in columns 1–3
        /// and SEP at column 4, and columns 5–6 hold pad ids with an attention mask of 0.
        /// </summary>
        private float[][] RunWindowBatch(IReadOnlyList<uint[]> contentWindows)
        {
            if (_session is null || contentWindows.Count == 0)
                return [];

            var stride = contentWindows.Max(window => window.Length) + 2;
            var inputIds = new DenseTensor<long>([contentWindows.Count, stride]);
            var attentionMask = new DenseTensor<long>([contentWindows.Count, stride]);
            // New tensors are zero-filled, so an explicit pad fill is needed only when the pad id
            // is not 0.
            if (_padTokenId != 0)
            {
                for (var row = 0; row < contentWindows.Count; row++)
                    for (var column = 0; column < stride; column++)
                        inputIds[row, column] = _padTokenId;
            }
            for (var row = 0; row < contentWindows.Count; row++)
            {
                var content = contentWindows[row];
                inputIds[row, 0] = _clsTokenId;
                attentionMask[row, 0] = 1;
                for (var index = 0; index < content.Length; index++)
                {
                    inputIds[row, index + 1] = content[index];
                    attentionMask[row, index + 1] = 1;
                }
                inputIds[row, content.Length + 1] = _sepTokenId;
                attentionMask[row, content.Length + 1] = 1;
            }

            var inputs = new List<NamedOnnxValue> { NamedOnnxValue.CreateFromTensor("input_ids", inputIds), NamedOnnxValue.CreateFromTensor("attention_mask", attentionMask) };
            // This input is added only when the model declares it, and it is left all zeros,
            // meaning single-segment input.
            if (_session.InputMetadata.ContainsKey("token_type_ids"))
                inputs.Add(NamedOnnxValue.CreateFromTensor("token_type_ids", new DenseTensor<long>([contentWindows.Count, stride])));

            using var outputs = _session.Run(inputs);
            // The first output is read as [batch, labels] logits, and the label count is taken
            // from its last dimension.
            var logitsTensor = outputs.First().AsTensor<float>();
            var labelCount = logitsTensor.Dimensions[^1];
            var result = new float[contentWindows.Count][];
            for (var row = 0; row < contentWindows.Count; row++)
            {
                result[row] = new float[labelCount];
                for (var label = 0; label < labelCount; label++)
                    result[row][label] = logitsTensor[row, label];
            }
            return result;
        }

        /// <summary>
        /// Reads id2label from config.json. Keys that are not integers are skipped, and null values
        /// become LABEL_n. Parse errors propagate, which makes Initialize fail.
        /// </summary>
        private static Dictionary<int, string>? LoadId2Label(string modelPath)
        {
            var configPath = Path.Combine(modelPath, "config.json");
            if (!File.Exists(configPath))
                return null;
            var configJson = File.ReadAllText(configPath);
            using var doc = JsonDocument.Parse(configJson);
            var root = doc.RootElement;
            if (!root.TryGetProperty("id2label", out var labelElement))
                return null;
            if (labelElement.ValueKind != JsonValueKind.Object)
                return null;

            var labels = new Dictionary<int, string>();
            foreach (var item in labelElement.EnumerateObject())
            {
                if (int.TryParse(item.Name, out var key))
                    labels[key] = item.Value.GetString() ?? $"LABEL_{key}";
            }
            return labels;
        }

        /// <summary>
        /// Any problem reading config.json, or a missing or non-numeric pad_token_id, yields 0.
        /// </summary>
        private static long LoadPadTokenId(string modelPath)
        {
            try
            {
                var configPath = Path.Combine(modelPath, "config.json");
                if (!File.Exists(configPath))
                    return 0;
                using var doc = JsonDocument.Parse(File.ReadAllText(configPath));
                return doc.RootElement.TryGetProperty("pad_token_id", out var element) && element.ValueKind == JsonValueKind.Number
                    ? element.GetInt64()
                    : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Options supplied by the caller are used as they are. Otherwise the session runs
        /// sequentially with half the processors, kept between 1 and 8. For example, 12 processors
        /// give 6, 32 give 8, and 1 gives 1.
        /// </summary>
        private SessionOptions CreateSessionOptions()
        {
            if (_options.SessionOptions is not null)
                return _options.SessionOptions;

            return new SessionOptions
            {
                ExecutionMode = ExecutionMode.ORT_SEQUENTIAL,
                InterOpNumThreads = 1,
                IntraOpNumThreads = Math.Clamp(Environment.ProcessorCount / 2, 1, 8),
                LogSeverityLevel = OrtLoggingLevel.ORT_LOGGING_LEVEL_WARNING
            };
        }

        /// <summary>
        /// Subtracting the maximum keeps Math.Exp from overflowing, and masked logits come out as
        /// probability 0.
        /// </summary>
        private static float[] Softmax(float[] values)
        {
            var max = values.Max();
            var exp = values.Select(v => (float)Math.Exp(v - max)).ToArray();
            var sum = exp.Sum();
            return exp.Select(e => e / sum).ToArray();
        }

        /// <summary>
        /// Taking _inferenceLock makes disposal wait for any running batch. The flags are set even
        /// if disposing the native objects throws, and a second call returns immediately.
        /// </summary>
        private void DisposeInternal(IProgress<ProgressMessage>? progress = null, int processId = 0)
        {
            if (_disposed)
                return;

            try
            {
                lock (_inferenceLock)
                {
                    _disposed = true;
                    _session?.Dispose();
                    (_tokenizer as IDisposable)?.Dispose();
                }
                if (_options.VerboseLogging)
                    progress?.Report(new ProgressMessage(
                        "TextClassifierBertOnnx instance disposed",
                        processId,
                        ProgressTypes.Normal));
            }
            catch (Exception ex)
            {
                if (_options.VerboseLogging)
                    progress?.Report(new ProgressMessage(
                        $"Error during disposal: {ex.Message}",
                        processId,
                        ProgressTypes.Error));
            }

            _disposed = true;
            _isInitialized = false;
        }

        public void Dispose()
        {
            lock (_lock)
            {
                // The shared instance is disposed through the reference count, so Dispose counts
                // as one release. A privately constructed instance is disposed immediately.
                if (ReferenceEquals(_instance, this))
                {
                    ReleaseInstance();
                    return;
                }
            }
            DisposeInternal();
        }
    }
}
