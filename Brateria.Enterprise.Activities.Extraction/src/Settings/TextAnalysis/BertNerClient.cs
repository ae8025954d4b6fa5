/*
 * Runs a token-classification ONNX model over text and returns entities with character spans.
 * Initialize loads the label map, the vocabulary, the tokenizer and the inference session from the
 * model's folder, and it must succeed before ProcessText is called. ProcessText tokenizes the
 * text, maps each token back to a character range, and runs the model over overlapping windows of
 * token ids. It takes the most probable label for each token, merges subword tokens into words,
 * and groups the words into entities using B-, I- and O labels. Dispose releases the session and
 * the tokenizer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.ML.OnnxRuntime;
using Brateria.Enterprise.Activities.Extraction.Settings.BertOnnx;
using Microsoft.ML.OnnxRuntime.Tensors;
using Newtonsoft.Json.Linq;
using Brateria.Enterprise.Activities.Extraction.Settings.Spacy;
using Tokenizers.DotNet;

namespace Brateria.Enterprise.Activities.Extraction.Settings.TextAnalysis;

class BertNerClient : IDisposable
{
    private const long BosId = 0; // [CLS] position 0
    private const long EosId = 2; // [SEP] position last
    /// <summary>
    /// 510 token ids plus the two added special ids make each model input 512 long; consecutive
    /// windows start 256 apart, so they overlap by 254 tokens.
    /// </summary>
    private const int WindowSize = 510;
    private const int Stride = 256;


    private Tokenizer _tokenizer;
    private InferenceSession _session;
    private Dictionary<int, string> _id2label;
    private Dictionary<uint, string> _id2piece;
    private bool _disposed;

    /// <summary>
    /// Expects the path of the ONNX file; tokenizer.json and config.json must be in the same
    /// folder.
    /// </summary>
    public void Initialize(string bertModelPath)
    {
        if (string.IsNullOrWhiteSpace(bertModelPath))
            throw new ArgumentException("Bert model path must not be empty.", nameof(bertModelPath));

        var modelFile = bertModelPath;
        var modelDir = Path.GetDirectoryName(modelFile)!;
        var tokenizerFile = Path.Combine(modelDir, "tokenizer.json");
        var configFile = Path.Combine(modelDir, "config.json");

        if (!Directory.Exists(modelDir))
            throw new DirectoryNotFoundException($"Model folder not found: {modelDir}");

        if (!File.Exists(modelFile))
            throw new FileNotFoundException($"ONNX model not found: {modelFile}");

        if (!File.Exists(tokenizerFile))
            throw new FileNotFoundException($"Tokenizer file not found: {tokenizerFile}");

        if (!File.Exists(configFile))
            throw new FileNotFoundException($"Config file not found: {configFile}");

        try
        {
            var config = JObject.Parse(File.ReadAllText(configFile));
            // The id2label map in config.json turns an output index into a label string, and its
            // count sets how many logits are read for each token.
            var id2LabelObject = (JObject)config["id2label"]!;
            _id2label = id2LabelObject
                .Properties()
                .ToDictionary(
                    p => int.Parse(p.Name),
                    p => (string)p.Value!);

            var tokenizerConfig = JObject.Parse(File.ReadAllText(tokenizerFile));
            // The vocabulary maps piece text to id, so it is inverted to id to piece; the raw
            // piece is needed later to tell whether a token begins a word.
            var vocabObject = (JObject)tokenizerConfig["model"]!["vocab"]!;
            _id2piece = vocabObject
                .Properties()
                .ToDictionary(
                    p => (uint)int.Parse(p.Value!.ToString()),
                    p => p.Name);
        }
        catch (Exception e)
        {
            throw new InvalidOperationException($"Failed to load model config files from '{modelDir}': {e.Message}", e);
        }

        try
        {
            OnnxRuntimeNativeLoader.EnsureLoaded();
        }
        catch (Exception e)
        {
            throw new InvalidOperationException($"Failed to preload ONNX and Visual C++ runtime dependencies: {e.Message}", e);
        }

        try
        {
            _tokenizer = new Tokenizer(tokenizerFile);
        }
        catch (Exception e)
        {
            throw new InvalidOperationException($"Failed to load tokenizer from '{tokenizerFile}': {e.Message}", e);
        }

        try
        {
            var options = new SessionOptions { LogSeverityLevel = OrtLoggingLevel.ORT_LOGGING_LEVEL_WARNING };
            _session = new InferenceSession(modelFile, options);
        }
        catch (Exception e)
        {
            ((IDisposable)_tokenizer)?.Dispose();
            // If the session cannot be created, the tokenizer that was already created is released
            // and cleared before the error is rethrown.
            _tokenizer = null;
            throw new InvalidOperationException($"Failed to create ONNX InferenceSession from '{modelFile}': {e}", e);
        }
    }

    public List<Entity> ProcessText(string text)
    {
        // If the tokenizer returns no ids, no window runs and the result is empty.
        var ids = _tokenizer.Encode(text);
        var tokenCount = ids.Length;
        var numLabels = _id2label.Count;

        var tokenStarts = new int[tokenCount];
        var tokenEnds = new int[tokenCount];

        // scanPos only moves forward, so each token is searched for after the end of the previous
        // match, and repeated words map to successive occurrences.
        var scanPos = 0;

        for (var i = 0; i < tokenCount; ++i)
        {
            var pieceId = ids[i];
            var rawPiece = _id2piece.TryGetValue(pieceId, out var p) ? p : string.Empty;
            var decodedWithPadding = _tokenizer.Decode([pieceId]);
            var decoded = decodedWithPadding.TrimStart(' ');

            // Tokens that decode to nothing get a zero-length span at the current position.
            if (decoded.Length == 0)
            {
                tokenStarts[i] = scanPos;
                tokenEnds[i] = scanPos;
                continue;
            }

            // A piece starting with U+0120, which marks a preceding space in this vocabulary,
            // begins a word, and so does the first token; leading whitespace in the text is
            // skipped only in that case.
            var isWordStart = rawPiece.StartsWith('\u0120') || i == 0;
            if (isWordStart)
            {
                while (scanPos < text.Length && char.IsWhiteSpace(text[scanPos]))
                    scanPos++;
            }

            // An exact match is tried first, then a case-insensitive one; if neither is found, the
            // token gets a zero-length span and scanPos does not move.
            var idx = text.IndexOf(decoded, scanPos, StringComparison.Ordinal);
            if (idx == -1)
                idx = text.IndexOf(decoded, scanPos, StringComparison.OrdinalIgnoreCase);

            if (idx != -1)
            {
                tokenStarts[i] = idx;
                tokenEnds[i] = idx + decoded.Length;
                scanPos = tokenEnds[i];
            }
            else
            {
                tokenStarts[i] = scanPos;
                tokenEnds[i] = scanPos;
            }
        }

        var allTokens = new List<(string Token, string Label, float Score, bool IsWordStart, int Start, int End)>();

        // For 1000 tokens, windows start at 0, 256, 512 and 768; the window at 768 holds 232
        // tokens, fewer than the 254 it skips, so it adds nothing.
        for (var start = 0; start < tokenCount; start += Stride)
        {
            var end = Math.Min(start + WindowSize, tokenCount);
            var winLen = end - start;
            var tensorLen = winLen + 2;

            // Shape is [1, winLen + 2]: BosId, the window's ids, then EosId, all with attention 1.
            var inputIds = new DenseTensor<long>(new[] { 1, tensorLen });
            var attentionMask = new DenseTensor<long>(new[] { 1, tensorLen });

            inputIds[0, 0] = BosId;
            attentionMask[0, 0] = 1;

            for (var i = 0; i < winLen; i++)
            {
                inputIds[0, i + 1] = ids[start + i];
                attentionMask[0, i + 1] = 1;
            }

            inputIds[0, tensorLen - 1] = EosId;
            attentionMask[0, tensorLen - 1] = 1;

            // The input names must match the model's declared inputs; the first output is read as
            // logits indexed by batch, position and label.
            var feeds = new List<NamedOnnxValue>
            {
                NamedOnnxValue.CreateFromTensor("input_ids", inputIds),
                NamedOnnxValue.CreateFromTensor("attention_mask", attentionMask)
            };

            using var results = _session.Run(feeds);
            var logits = results.First().AsTensor<float>();

            // Later windows skip their first 254 positions, which the previous window already
            // labeled; the window at start 256 therefore emits global indexes 510 onward, right
            // after window 0 ended at 509.
            var firstInternal = start == 0 ? 0 : WindowSize - Stride;

            for (int localIdx = firstInternal; localIdx < winLen; localIdx++)
            {
                // Offset by one because position 0 holds BosId.
                var bertSeqPos = localIdx + 1;

                var rowLogits = new float[numLabels];
                for (var i = 0; i < numLabels; i++)
                    rowLogits[i] = logits[0, bertSeqPos, i];

                var probs = Softmax(rowLogits);
                // On ties the lowest label index wins, because IndexOf returns the first position
                // holding the maximum.
                var argmax = Array.IndexOf(probs, probs.Max());

                var label = _id2label[argmax];
                var score = probs[argmax];

                var globalIdx = start + localIdx;
                var pieceId = ids[globalIdx];

                var rawPiece = _id2piece.TryGetValue(pieceId, out var p) ? p : string.Empty;
                var isWordStart = rawPiece.StartsWith('\u0120') || globalIdx == 0;

                var cleanDecoded = _tokenizer.Decode([pieceId]).TrimStart(' ');
                allTokens.Add((cleanDecoded, label, score, isWordStart, tokenStarts[globalIdx], tokenEnds[globalIdx]));
            }
        }

        var mergedTokens = new List<(string Text, string Label, float Score, int Start, int End)>();

        var accumulatedText = "";
        var accumulatedLabel = "";
        var currentScore = 0f;
        var currentWordStart = 0;
        var currentWordEnd = 0;

        // Subword pieces are joined into words; each word keeps the label and score of its first
        // piece, and its span runs from that piece's start to the last piece's end.
        foreach (var (token, label, score, isWordStart, tStart, tEnd) in allTokens)
        {
            if (isWordStart && accumulatedText.Length > 0)
            {
                mergedTokens.Add((accumulatedText, accumulatedLabel, currentScore, currentWordStart, currentWordEnd));
                accumulatedText = "";
            }

            if (isWordStart)
            {
                accumulatedText = token;
                accumulatedLabel = label;
                currentScore = score;
                currentWordStart = tStart;
                currentWordEnd = tEnd;
            }
            else
            {
                accumulatedText += token;
                currentWordEnd = tEnd;
            }
        }

        if (accumulatedText.Length > 0)
        {
            mergedTokens.Add((accumulatedText, accumulatedLabel, currentScore, currentWordStart, currentWordEnd));
        }

        var entities = new List<Entity>();

        string groupLabel = null;
        var groupScore = 0f;
        var groupStart = 0;
        var groupEnd = 0;
        var groupText = "";

        // Emits the open group unless it is O or empty; the category drops the two-character
        // prefix, so B-LOC becomes LOC, and Confidence is the score of the group's first word.
        void FlushGroup()
        {
            if (groupLabel is not null && groupLabel != "O" && groupText.Length > 0)
            {
                var category = groupLabel.Length > 2 ? groupLabel.Substring(2) : groupLabel;
                entities.Add(new()
                {
                    Text = groupText.Trim(),
                    Category = category,
                    Start = groupStart,
                    End = groupEnd,
                    Confidence = groupScore
                });
            }

            groupLabel = null;
            groupText = "";
        }

        foreach (var (token, label, score, tStart, tEnd) in mergedTokens)
        {
            var currentCategory = label.Length > 2 ? label.Substring(2) : label;
            var groupCategory = groupLabel is not null && groupLabel.Length > 2 ? groupLabel.Substring(2) : groupLabel ?? "";

            // Only an I- label of the same category as the open group extends it; an I- label with
            // no matching open group starts a new group as if it were B-.
            var isSameEntity = label.StartsWith("I-") && groupLabel is not null && currentCategory == groupCategory;

            if (label == "O")
            {
                FlushGroup();
            }
            else if (label.StartsWith("B-"))
            {
                FlushGroup();
                groupLabel = label;
                groupScore = score;
                groupStart = tStart;
                groupEnd = tEnd;
                // Words are joined with trailing spaces that FlushGroup trims, so New (B-LOC) and
                // York (I-LOC) become "New York", spanning from the start of New to the end of
                // York.
                groupText = token + " ";
            }
            else if (isSameEntity)
            {
                groupText += token + " ";
                groupEnd = tEnd;
            }
            else
            {
                FlushGroup();
                groupLabel = "B-" + currentCategory;
                groupScore = score;
                groupStart = tStart;
                groupEnd = tEnd;
                groupText = token + " ";
            }
        }

        FlushGroup();

        return entities;
    }

    /// <summary>
    /// Subtracting the maximum before Math.Exp keeps every exponent at or below zero, so large
    /// logits cannot overflow; logits [2, 1, 0] give about [0.665, 0.245, 0.090].
    /// </summary>
    private static float[] Softmax(float[] logits)
    {
        var max = logits.Max();
        var exps = logits.Select(l => (float)Math.Exp(l - max)).ToArray();
        var sum = exps.Sum();
        return exps.Select(e => e / sum).ToArray();
    }

    public void Dispose()
    {
        // After the first call, further calls do nothing because _disposed is set.
        if (_disposed) return;
        _session?.Dispose();
        ((IDisposable)_tokenizer)?.Dispose();
        _disposed = true;
    }
}
