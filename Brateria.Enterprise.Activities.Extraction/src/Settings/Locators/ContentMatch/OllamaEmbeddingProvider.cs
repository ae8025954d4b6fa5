/*
 * Turns text into unit-length embedding vectors by calling an Ollama HTTP server and blocking on
 * each request. IsAvailable probes the tag list with a two-second limit. Embed posts one prompt to
 * the single-text endpoint. EmbedBatch splits the input into chunks of 96 and posts each chunk to
 * the batch endpoint, falling back to Embed per text when a batch call fails. Errors become false
 * or null entries rather than exceptions.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators.ContentMatch;

public sealed class OllamaEmbeddingProvider : IEmbeddingProvider
{
    /// <summary>
    /// One client is shared by all instances; the 30-second timeout applies to every embedding
    /// call.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    private readonly string _endpoint;
    private readonly string _model;

    public OllamaEmbeddingProvider(string endpoint, string model)
    {
        // A null endpoint falls back to the local default; the trailing slash is trimmed so
        // appended paths get a single slash.
        _endpoint = (endpoint ?? "http://localhost:11434").TrimEnd('/');
        _model = model;
    }

    public string Name => "ollama:" + _model;

    public bool IsAvailable()
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            // Any failure, including the two-second cancellation, is caught below and reported as
            // unavailable.
            var response = Http.GetAsync(_endpoint + "/api/tags", cts.Token).GetAwaiter().GetResult();
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    public float[]? Embed(string text, bool isQuery)
    {
        try
        {
            var body = JsonSerializer.Serialize(new { model = _model, prompt = text });
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            var resp = Http.PostAsync(_endpoint + "/api/embeddings", content).GetAwaiter().GetResult();
            if (!resp.IsSuccessStatusCode)
                return null;
            var raw = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            using var doc = JsonDocument.Parse(raw);
            // A missing or non-array "embedding" property yields null, as does a non-numeric
            // component, because its exception is caught.
            if (!doc.RootElement.TryGetProperty("embedding", out var arr) || arr.ValueKind != JsonValueKind.Array)
                return null;
            var vector = new float[arr.GetArrayLength()];
            var i = 0;
            foreach (var component in arr.EnumerateArray())
                vector[i++] = (float)component.GetDouble();
            // Normalizing in place makes a plain dot product between two vectors equal their
            // cosine similarity.
            return VectorMath.Normalize(vector);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Batch endpoint: one round trip per 96 texts instead of one per text.
    /// Falls back to per-text on any error.
    /// </summary>
    public IReadOnlyList<float[]?> EmbedBatch(IReadOnlyList<string> texts, bool isQuery)
    {
        var results = new List<float[]?>(texts.Count);
        if (texts.Count == 0)
            return results;
        const int batchSize = 96;
        // For 200 texts the chunks are 0–95, 96–191 and 192–199, giving three requests; results
        // are appended in order, so output index matches input index.
        for (var start = 0; start < texts.Count; start += batchSize)
        {
            var chunk = new List<string>(batchSize);
            for (var i = start; i < Math.Min(start + batchSize, texts.Count); i++)
                chunk.Add(texts[i]);

            results.AddRange(EmbedBatchRequest(chunk, isQuery));
        }
        return results;
    }

    private List<float[]?> EmbedBatchRequest(List<string> inputs, bool isQuery)
    {
        try
        {
            var body = JsonSerializer.Serialize(new { model = _model, input = inputs });
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            var resp = Http.PostAsync(_endpoint + "/api/embed", content).GetAwaiter().GetResult();
            if (resp.IsSuccessStatusCode)
            {
                var raw = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                using var doc = JsonDocument.Parse(raw);
                if (doc.RootElement.TryGetProperty("embeddings", out var arr) && arr.ValueKind == JsonValueKind.Array)
                {
                    // Pre-filled with null so a non-array item or a short response leaves that
                    // slot null, and the list length always equals the chunk size.
                    var parsed = new List<float[]?>(inputs.Count);
                    for (var i = 0; i < inputs.Count; i++)
                        parsed.Add(null);
                    var index = 0;
                    foreach (var item in arr.EnumerateArray())
                    {
                        // Extra vectors beyond the number of inputs are ignored.
                        if (index >= parsed.Count)
                            break;
                        if (item.ValueKind != JsonValueKind.Array)
                        {
                            index++;
                            continue;
                        }
                        var vector = new float[item.GetArrayLength()];
                        var i = 0;
                        foreach (var component in item.EnumerateArray())
                            vector[i++] = (float)component.GetDouble();
                        parsed[index] = VectorMath.Normalize(vector);
                        index++;
                    }
                    return parsed;
                }
            }
        }
        catch
        {
        }

        // Older Ollama builds only expose the single-prompt endpoint.
        var fallback = new List<float[]?>(inputs.Count);
        // Each text then costs its own request, and a failed one contributes null in its position.
        foreach (var input in inputs)
            fallback.Add(Embed(input, isQuery));
        return fallback;
    }

    public void Dispose()
    {
    }
}

internal static class VectorMath
{
    public static float[] Normalize(float[] v)
    {
        // The sum of squares is accumulated in double to limit float rounding.
        double sum = 0;
        for (var i = 0; i < v.Length; i++)
            sum += (double)v[i] * v[i];
        var norm = Math.Sqrt(sum);
        // A zero vector is returned unchanged to avoid dividing by zero; for [3, 4] the norm is 5
        // and the result is [0.6, 0.8].
        if (norm <= 0)
            return v;
        for (var i = 0; i < v.Length; i++)
            v[i] = (float)(v[i] / norm);
        return v;
    }
}
