/*
 * Finds signature regions on a page bitmap with an ONNX model. The model is either a single-output
 * YOLO-style network decoded here or a Conditional DETR network handled through its adapter.
 * Acquire builds a cache key from the model family and the file's path, size and write time, so a
 * detector is created only through the cache factory for a given key. Detect runs the whole page,
 * then optional overlapping tiles, through inference. It maps every box back to page pixels and
 * pools them for one greedy non-maximum suppression pass. Cancellation stops the in-flight run and
 * surfaces as OperationCanceledException.
 */
using System.IO;
using System.Security.Cryptography;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using Brateria.Enterprise.Activities.Extraction.Settings.BertOnnx;
using SkiaSharp;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators;

internal sealed class SignatureOnnxDetector : IDisposable
{
    /// <summary>
    /// Coordinates are page pixels: tile offsets are already added by Decode.
    /// </summary>
    internal readonly record struct SignatureBox(float Left, float Top, float Right, float Bottom, float Confidence);
    /// <summary>
    /// Records the source size, the scaled size and the centring padding, so model-space boxes can
    /// be mapped back to the source bitmap.
    /// </summary>
    internal readonly record struct Letterbox(int Width, int Height, int ResizedWidth, int ResizedHeight, int PadX, int PadY)
    {
        internal float ScaleX => ResizedWidth / (float)Width;
        internal float ScaleY => ResizedHeight / (float)Height;
        internal static Letterbox Create(int width, int height, int inputWidth, int inputHeight)
        {
            // Scaling by the smaller ratio keeps the aspect ratio. Example: a 1000x500 page into
            // 640x640 gives scale 0.64, a 640x320 image, PadX 0 and PadY 160. Max(1, …) keeps very
            // thin images from rounding to zero size.
            var scale = Math.Min(inputWidth / (double)width, inputHeight / (double)height);
            var resizedWidth = Math.Max(1, (int)Math.Round(width * scale));
            var resizedHeight = Math.Max(1, (int)Math.Round(height * scale));
            return new(width, height, resizedWidth, resizedHeight, (inputWidth - resizedWidth) / 2, (inputHeight - resizedHeight) / 2);
        }
    }

    private static readonly RetainedResourceCache<SignatureOnnxDetector> Sessions = new(2);
    private readonly InferenceSession _session;
    private readonly string _inputName;
    private readonly string[] _outputNames;
    private readonly SignatureOnnxModelFamilies _family;
    private readonly int _inputWidth;
    private readonly int _inputHeight;

    internal string ModelSha256 { get; }

    internal static RetainedResourceCache<SignatureOnnxDetector>.Lease Acquire(
        string modelPath,
        SignatureOnnxModelFamilies family = SignatureOnnxModelFamilies.Yolo)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(modelPath);
        var file = new FileInfo(Path.GetFullPath(modelPath));
        if (!file.Exists) throw new FileNotFoundException("Signature ONNX model not found.", file.FullName);
        // Length and write ticks change when the file is replaced, giving a new key. Upper-casing
        // the path makes differently cased spellings of one path share an entry.
        var key = $"{family}|{file.FullName.ToUpperInvariant()}|{file.Length}|{file.LastWriteTimeUtc.Ticks}";
        return Sessions.Acquire(key, () => new(file.FullName, family));
    }

    internal SignatureOnnxDetector(string modelPath, SignatureOnnxModelFamilies family = SignatureOnnxModelFamilies.Yolo)
    {
        if (!Enum.IsDefined(family)) throw new ArgumentOutOfRangeException(nameof(family));
        _family = family;
        OnnxRuntimeNativeLoader.EnsureLoaded();
        // The bytes are read once, so the hash and the session describe exactly the same model.
        var bytes = File.ReadAllBytes(modelPath);
        ModelSha256 = Convert.ToHexString(SHA256.HashData(bytes));
        _session = new InferenceSession(bytes);
        // The constructor throws on a bad model, so no caller gets an instance to dispose; the
        // catch releases the native session instead.
        try
        {
            // DETR models use fixed tensor names and a 640x640 input. The adapter checks the
            // session rather than the YOLO shape rules below.
            if (family == SignatureOnnxModelFamilies.ConditionalDetr)
            {
                ConditionalDetrSignatureAdapter.Validate(_session);
                _inputName = "pixel_values";
                _outputNames = ["logits", "pred_boxes"];
                _inputHeight = _inputWidth = 640;
                return;
            }
            if (_session.InputMetadata.Count != 1 || _session.OutputMetadata.Count != 1)
                throw new InvalidOperationException("Signature detection requires one image input and one raw YOLO output.");
            var (input, inputMetadata) = _session.InputMetadata.Single();
            var (output, outputMetadata) = _session.OutputMetadata.Single();
            ValidateModelShape(inputMetadata.Dimensions, inputMetadata.ElementType, outputMetadata.Dimensions, outputMetadata.ElementType);
            _inputName = input;
            _outputNames = [output];
            // The dimensions were validated as [1,3,H,W], so index 2 is height and index 3 is
            // width.
            _inputHeight = inputMetadata.Dimensions[2];
            _inputWidth = inputMetadata.Dimensions[3];
        }
        catch
        {
            _session.Dispose();
            throw;
        }
    }

    internal static void ValidateModelShape(int[] input, Type inputType, int[] output, Type outputType)
    {
        // Dimensions must be fixed multiples of 32 between 32 and 4096. A negative dynamic
        // dimension fails the lower bound.
        if (inputType != typeof(float) || input.Length != 4 || input[0] != 1 || input[1] != 3 ||
            input[2] < 32 || input[3] < 32 || input[2] > 4096 || input[3] > 4096 ||
            input[2] % 32 != 0 || input[3] % 32 != 0)
            throw new InvalidOperationException("Signature ONNX input must be float32 [1,3,H,W] with fixed dimensions divisible by 32 (32–4096).");
        // Exactly five rows per candidate: four box values and one score, so class-wise or
        // pre-suppressed outputs are rejected.
        if (outputType != typeof(float) || output.Length != 3 || output[0] != 1 || output[1] != 5 || output[2] == 0)
            throw new InvalidOperationException("Signature ONNX output must be float32 [1,5,N]: cx, cy, width, height, signature score. Multiclass or embedded-NMS models are not supported.");
    }

    internal List<SignatureBox> Detect(SKBitmap page, double confidence, double nmsIou, bool useTiling, int tileSize, double tileOverlap, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // The full-page pass and every tile pass add to this one list, so duplicates across
        // overlapping tiles are removed together by Suppress.
        var candidates = new List<SignatureBox>();
        // The session is shared; abort only this run.
        using var runOptions = new RunOptions();
        // Declared after runOptions, this registration is disposed first, so the callback cannot
        // touch disposed options.
        using var abort = ct.Register(() => runOptions.Terminate = true);
        try
        {
            // The whole page is always scanned, even when tiling is on; tiles add detail for small
            // signatures.
            DetectCore(page);
            if (useTiling)
                foreach (var tile in GetTiles(page.Width, page.Height, tileSize, tileOverlap))
                {
                    ct.ThrowIfCancellationRequested();
                    // A tile equal to the page repeats the pass above, so it is skipped.
                    if (tile.Width == page.Width && tile.Height == page.Height) continue;
                    using var crop = new SKBitmap();
                    if (!page.ExtractSubset(crop, tile)) throw new InvalidOperationException("Could not extract a signature detection tile.");
                    DetectCore(crop, tile.Left, tile.Top);
                }
        }
        catch (OnnxRuntimeException) when (ct.IsCancellationRequested)
        {
            throw new OperationCanceledException(ct);
        }
        return Suppress(candidates, nmsIou, ct);

        void DetectCore(SKBitmap bitmap, int offsetX = 0, int offsetY = 0)
        {
            ct.ThrowIfCancellationRequested();
            if (_family == SignatureOnnxModelFamilies.ConditionalDetr)
            {
                var raw = ConditionalDetrSignatureAdapter.PrepareInput(bitmap);
                ct.ThrowIfCancellationRequested();
                using var results = _session.Run([NamedOnnxValue.CreateFromTensor(_inputName, raw)], _outputNames, runOptions);
                ct.ThrowIfCancellationRequested();
                candidates.AddRange(ConditionalDetrSignatureAdapter.Decode(
                    results.Single(value => value.Name == "logits").AsTensor<float>(),
                    results.Single(value => value.Name == "pred_boxes").AsTensor<float>(),
                    bitmap.Width, bitmap.Height, offsetX, offsetY, confidence));
                return;
            }
            // The letterbox transform is kept so Decode can undo the scaling and padding.
            var (tensor, transform) = PrepareInput(bitmap, _inputWidth, _inputHeight);
            var inputs = new[] { NamedOnnxValue.CreateFromTensor(_inputName, tensor) };
            using var result = _session.Run(inputs, _outputNames, runOptions);
            ct.ThrowIfCancellationRequested();
            candidates.AddRange(Decode(result.First().AsTensor<float>(), transform, offsetX, offsetY, confidence));
        }
    }

    internal static IEnumerable<SKRectI> GetTiles(int width, int height, int size, double overlap)
    {
        static IEnumerable<int> starts(int length, int size, int step)
        {
            // Example: length 1000, size 640, step 512 gives last 360. The loop yields 0, then
            // clamps to 360 and exits, and 360 is yielded once. When the length is no greater than
            // the size, only 0 is produced.
            var last = Math.Max(0, length - size);
            for (var value = 0; value < last; value = Math.Min(last, value + step)) yield return value;
            yield return last;
        }
        if (width <= 0 || height <= 0 || size <= 0 || !double.IsFinite(overlap) || overlap < 0 || overlap > 0.5)
            throw new ArgumentOutOfRangeException(nameof(overlap), "Tile dimensions must be positive and overlap must be 0–0.5.");
        // Overlap 0.2 with size 640 gives step 512. The Max keeps the step positive for tiny
        // sizes.
        var step = Math.Max(1, (int)Math.Round(size * (1 - overlap)));
        foreach (var y in starts(height, size, step)) foreach (var x in starts(width, size, step))
            yield return new(x, y, Math.Min(width, x + size), Math.Min(height, y + size));
    }

    internal static (DenseTensor<float> Tensor, Letterbox Transform) PrepareInput(SKBitmap bitmap, int width, int height)
    {
        var transform = Letterbox.Create(bitmap.Width, bitmap.Height, width, height);
        using var resized = bitmap.Resize(new SKImageInfo(transform.ResizedWidth, transform.ResizedHeight), new SKSamplingOptions(SKFilterMode.Linear));
        if (resized is null) throw new InvalidOperationException("Could not resize the signature detection image.");
        using var canvas = new SKBitmap(width, height, SKColorType.Rgba8888, SKAlphaType.Opaque);
        using (var drawing = new SKCanvas(canvas))
        {
            // Padding outside the resized image is filled with mid-grey (114,114,114).
            drawing.Clear(new(114, 114, 114));
            drawing.DrawBitmap(resized, transform.PadX, transform.PadY);
        }
        // The tensor is channel-first RGB with each byte scaled to 0–1, matching the validated
        // [1,3,H,W] input.
        var tensor = new DenseTensor<float>([1, 3, height, width]);
        for (var y = 0; y < height; y++) for (var x = 0; x < width; x++)
        {
            var pixel = canvas.GetPixel(x, y);
            tensor[0, 0, y, x] = pixel.Red / 255f;
            tensor[0, 1, y, x] = pixel.Green / 255f;
            tensor[0, 2, y, x] = pixel.Blue / 255f;
        }
        return (tensor, transform);
    }

    internal static List<SignatureBox> Decode(Tensor<float> output, Letterbox transform, int offsetX, int offsetY, double confidence)
    {
        if (output.Dimensions.Length != 3 || output.Dimensions[0] != 1 || output.Dimensions[1] != 5 || output.Dimensions[2] <= 0)
            throw new InvalidOperationException("Unexpected signature output; expected [1,5,N].");
        var boxes = new List<SignatureBox>();
        for (var i = 0; i < output.Dimensions[2]; i++)
        {
            var score = output[0, 4, i];
            // The effective threshold is never below 0.01. Scores above 1 or non-finite are
            // treated as invalid and dropped.
            if (!float.IsFinite(score) || score < Math.Max(0.01, confidence) || score > 1) continue;
            var cx = output[0, 0, i]; var cy = output[0, 1, i]; var w = output[0, 2, i]; var h = output[0, 3, i];
            if (!float.IsFinite(cx) || !float.IsFinite(cy) || !float.IsFinite(w) || !float.IsFinite(h) || w <= 0 || h <= 0) continue;
            // Example: cx 100, w 40, PadX 0, ScaleX 0.64 gives (100 − 20) / 0.64 = 125. Clamping
            // keeps boxes inside the source bitmap.
            var left = Math.Clamp((cx - w / 2 - transform.PadX) / transform.ScaleX, 0, transform.Width);
            var right = Math.Clamp((cx + w / 2 - transform.PadX) / transform.ScaleX, 0, transform.Width);
            var top = Math.Clamp((cy - h / 2 - transform.PadY) / transform.ScaleY, 0, transform.Height);
            var bottom = Math.Clamp((cy + h / 2 - transform.PadY) / transform.ScaleY, 0, transform.Height);
            // Offsets are added after clamping to the tile, which moves tile boxes into page
            // coordinates. Boxes collapsed to nothing by clamping are discarded.
            if (right > left && bottom > top) boxes.Add(new(left + offsetX, top + offsetY, right + offsetX, bottom + offsetY, score));
        }
        return boxes;
    }

    internal static List<SignatureBox> Suppress(IEnumerable<SignatureBox> candidates, double iouThreshold, CancellationToken ct = default)
    {
        // A greedy pass that visits the highest confidence first, so each kept box wins over any
        // later box overlapping it. Equal confidences keep their input order.
        var ordered = candidates.OrderByDescending(b => b.Confidence).ToList();
        var selected = new List<SignatureBox>();
        foreach (var box in ordered)
        {
            ct.ThrowIfCancellationRequested();
            // A box is dropped only when its overlap strictly exceeds the threshold. A threshold
            // of 1 or more therefore keeps every box.
            if (selected.Any(existing => IntersectionOverUnion(box, existing) > iouThreshold)) continue;
            selected.Add(box);
        }
        return selected;
    }

    private static double IntersectionOverUnion(SignatureBox a, SignatureBox b)
    {
        double intersection = Math.Max(0f, Math.Min(a.Right, b.Right) - Math.Max(a.Left, b.Left)) *
                              Math.Max(0f, Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Top, b.Top));
        // Union area is the sum of both areas minus their shared part.
        var area = (a.Right - a.Left) * (a.Bottom - a.Top) + (b.Right - b.Left) * (b.Bottom - b.Top) - intersection;
        // Zero-area boxes are valid raw outputs and must never produce NaN.
        return !(area > 0) ? 0 : intersection / area;
    }

    /// <summary>
    /// Releases the native inference session owned by this detector.
    /// </summary>
    public void Dispose() => _session.Dispose();
}
