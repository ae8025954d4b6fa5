/*
 * Checks that an ONNX signature model follows a fixed export contract, turns a bitmap into a
 * normalized 1x3x640x640 float tensor, and decodes the model's logits and boxes into scored pixel
 * rectangles. Validate is meant to run on the session before inference, and Decode checks the
 * shapes again on the actual output tensors. PrepareInput relies on ResizeRgb, a two-pass
 * resampler using fixed-point weights from Weights: it first resizes horizontally over every
 * source row, then vertically. Decode scales the normalized centre boxes to the given width and
 * height, shifts them by the offset, and keeps the 100 most confident.
 */
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators;

internal static class ConditionalDetrSignatureAdapter
{
    internal const string Contract = "conditional-detr-signature-v1";
    internal const int InputSize = 640;

    internal static void Validate(InferenceSession session)
    {
        // A missing metadata key fails the same way as a value that differs from Contract.
        if (!session.ModelMetadata.CustomMetadataMap.TryGetValue("brateria.signature.contract", out var contract)
            || contract != Contract)
            throw new InvalidOperationException("Conditional-DETR requires the Brateria signature export contract. Use tools/signature-onnx/export_conditional_detr.py.");

        // There must be exactly one input and exactly two outputs, and the input shape must equal
        // 1,3,640,640 exactly, so an input whose size is left open fails too.
        if (session.InputMetadata.Count != 1
            || !session.InputMetadata.TryGetValue("pixel_values", out var input)
            || input.ElementType != typeof(float)
            || !input.Dimensions.SequenceEqual(new[] { 1, 3, InputSize, InputSize })
            || session.OutputMetadata.Count != 2
            || !session.OutputMetadata.ContainsKey("logits") || !session.OutputMetadata.ContainsKey("pred_boxes"))
            throw new InvalidOperationException($"Conditional-DETR requires pixel_values[1,3,{InputSize},{InputSize}], logits[1,Q,1] and pred_boxes[1,Q,4].");

        var logits = session.OutputMetadata["logits"];
        var boxes = session.OutputMetadata["pred_boxes"];
        ValidateOutputShapes(logits.Dimensions, logits.ElementType, boxes.Dimensions, boxes.ElementType);
    }

    internal static void ValidateOutputShapes(int[] logits, Type logitsType, int[] boxes, Type boxesType)
    {
        // Q is the query count. It must be between 1 and 1000 and the same in both tensors, and
        // the last dimensions must be 1 for a single class and 4 for cx/cy/w/h.
        if (logitsType != typeof(float) || boxesType != typeof(float) || logits.Length != 3 || boxes.Length != 3
            || logits[0] != 1 || boxes[0] != 1 || logits[1] <= 0 || logits[1] > 1000 || boxes[1] != logits[1]
            || logits[2] != 1 || boxes[2] != 4)
            throw new InvalidOperationException("Expected single-class Conditional-DETR float32 logits[1,Q,1] and normalized cx/cy/w/h pred_boxes[1,Q,4].");
    }

    internal static DenseTensor<float> PrepareInput(SKBitmap image)
    {
        var rgb = ResizeRgb(image, InputSize, InputSize);
        var tensor = new DenseTensor<float>(new[] { 1, 3, InputSize, InputSize });
        // These are the ImageNet per-channel mean and standard deviation. Each byte is scaled to
        // 0..1 and then standardized, so a red value of 255 becomes (1-0.485)/0.229, about 2.249.
        float[] mean = { 0.485f, 0.456f, 0.406f }, std = { 0.229f, 0.224f, 0.225f };
        for (int y = 0; y < InputSize; y++)
            for (int x = 0; x < InputSize; x++)
                for (int c = 0; c < 3; c++)
                    tensor[0, c, y, x] = (rgb[(y * InputSize + x) * 3 + c] / 255f - mean[c]) / std[c];
        return tensor;
    }

    internal static byte[] ResizeRgb(SKBitmap image, int width, int height)
    {
        var xw = Weights(image.Width, width);
        var yw = Weights(image.Height, height);
        // The intermediate buffer has the target width but still the source height; checked makes
        // a size overflow throw instead of wrapping.
        var horizontal = new byte[checked(width * image.Height * 3)];
        for (int y = 0; y < image.Height; y++)
            for (int x = 0; x < width; x++)
            {
                // Starting at 1<<21, half of the 1<<22 weight scale, makes the later >>22 round to
                // nearest. The clamp absorbs small rounding drift in the weight sums.
                long r = 1 << 21, g = 1 << 21, b = 1 << 21;
                var (start, values) = xw[x];
                for (int i = 0; i < values.Length; i++)
                {
                    var pixel = image.GetPixel(start + i, y);
                    r += pixel.Red * values[i]; g += pixel.Green * values[i]; b += pixel.Blue * values[i];
                }
                var o = (y * width + x) * 3;
                horizontal[o] = (byte)Math.Clamp(r >> 22, 0, 255); horizontal[o + 1] = (byte)Math.Clamp(g >> 22, 0, 255); horizontal[o + 2] = (byte)Math.Clamp(b >> 22, 0, 255);
            }
        var rgb = new byte[checked(width * height * 3)];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                for (int c = 0; c < 3; c++)
                {
                    // The vertical pass reads rows start to start+len-1 of the horizontal buffer,
                    // at the same column and channel.
                    long sum = 1 << 21; var (start, values) = yw[y];
                    for (int i = 0; i < values.Length; i++) sum += horizontal[((start + i) * width + x) * 3 + c] * values[i];
                    rgb[(y * width + x) * 3 + c] = (byte)Math.Clamp(sum >> 22, 0, 255);
                }
        return rgb;
    }

    private static (int Start, int[] Values)[] Weights(int source, int target)
    {
        const int Shift = 22;
        // scale is the number of source pixels per target pixel. support is never below 1, so
        // upscaling blends neighbours with a tent of radius one pixel, while downscaling widens
        // the tent to cover every source pixel that maps to the target.
        var result = new (int, int[])[target]; double scale = (double)source / target, support = Math.Max(1, scale);
        for (int d = 0; d < target; d++)
        {
            // center is in source coordinates. For 1280 to 640: scale 2, support 2, d=0 gives
            // center 1 and pixels 0..2 with raw weights 0.75, 0.75 and 0.25.
            double center = (d + 0.5) * scale; int start = Math.Max(0, (int)(center - support + 0.5)), end = Math.Min(source, (int)(center + support + 0.5));
            var raw = Enumerable.Range(start, end - start).Select(p => Math.Max(0, 1 - Math.Abs((p + 0.5 - center) / support))).ToArray();
            // Weights are normalized to sum to 1 and stored as rounded 22-bit fixed point. In the
            // 1280 example above this gives 3/7, 3/7 and 1/7 of 1<<22.
            double total = raw.Sum(); result[d] = (start, raw.Select(w => (int)(w / total * (1 << Shift) + 0.5)).ToArray());
        }
        return result;
    }

    internal static List<SignatureOnnxDetector.SignatureBox> Decode(
        Tensor<float> logits, Tensor<float> boxes, int width, int height, int offsetX, int offsetY, double threshold)
    {
        ValidateOutputShapes(logits.Dimensions.ToArray(), typeof(float), boxes.Dimensions.ToArray(), typeof(float));
        var candidates = new List<SignatureOnnxDetector.SignatureBox>();
        for (int i = 0; i < logits.Dimensions[1]; i++)
        {
            float raw = logits[0, i, 0];
            if (!float.IsFinite(raw)) continue;
            // A sigmoid turns the raw logit into a confidence, and a box is kept only if the
            // confidence is strictly above the threshold.
            float confidence = (float)(1 / (1 + Math.Exp(-raw)));
            if (confidence <= threshold) continue;
            float cx = boxes[0, i, 0], cy = boxes[0, i, 1], w = boxes[0, i, 2], h = boxes[0, i, 3];
            if (!float.IsFinite(cx) || !float.IsFinite(cy) || !float.IsFinite(w) || !float.IsFinite(h) || w <= 0 || h <= 0) continue;
            // Each edge is clamped to 0..1 before scaling. For example, cx 0.5 and w 0.2 with
            // width 1000 gives x1 400 and x2 600. A box lying fully outside the image collapses to
            // zero size and is dropped below.
            float x1 = Math.Clamp(cx - w / 2, 0, 1) * width, y1 = Math.Clamp(cy - h / 2, 0, 1) * height;
            float x2 = Math.Clamp(cx + w / 2, 0, 1) * width, y2 = Math.Clamp(cy + h / 2, 0, 1) * height;
            if (x2 > x1 && y2 > y1)
                candidates.Add(new SignatureOnnxDetector.SignatureBox(x1 + offsetX, y1 + offsetY, x2 + offsetX, y2 + offsetY, confidence));
        }
        // Boxes are only sorted and capped at 100. Overlapping boxes are not merged or removed.
        return candidates.OrderByDescending(box => box.Confidence).Take(100).ToList();
    }
}
