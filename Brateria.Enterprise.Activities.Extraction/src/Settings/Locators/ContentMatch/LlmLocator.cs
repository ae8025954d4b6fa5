/*
 * Lets a language model pick one archiving process for a document from a short list of candidates.
 * LlmPrompt turns the document and candidates into a single instruction prompt and maps the
 * model's reply back to a candidate id. OllamaLlmProvider and OpenAiCompatibleLlmProvider each
 * send that prompt to their own HTTP API, unwrap the reply text and pass it to
 * LlmPrompt.ExtractProcessId. Both providers return null on any HTTP, parse or matching failure,
 * and LlmProviderFactory picks the provider from the configured backend. Each provider class
 * shares one static HttpClient with a 120-second timeout across its instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators.ContentMatch
{
    /// <summary>Very small view of a candidate process handed to an LLM reranker.</summary>
    public sealed class LlmCandidate
    {
        public string Id { get; init; } = "";
        public string Titel { get; init; } = "";
        /// <summary>Compact multi-field context: titel, omschrijving, onderwerp, toelichting.</summary>
        public string Context { get; init; } = "";
    }

    /// <summary>
    /// Prompt assembly for local "JSON-out" classifiers. Kept deliberately tight so that small open models
    /// can reliably produce <c>{&quot;process_id&quot;: &quot;0012345&quot;}</c>.
    /// </summary>
    internal static class LlmPrompt
    {
        /// <summary>
        /// These caps count characters, not tokens. Each candidate context is cut to 500 characters
        /// and the document to its first 4000, so a 6000-character document loses its last 2000.
        /// </summary>
        private const int MaxCandidateContext = 500;
        private const int MaxDocumentChars = 4000;

        public static string Build(string documentText, IReadOnlyList<LlmCandidate> candidates)
        {
            var sb = new StringBuilder();
            sb.AppendLine("You classify a Dutch government document into EXACTLY ONE archiving process (selectielijst).");
            sb.AppendLine("Pick the single best matching process id from the candidates below.");
            sb.AppendLine("Answer with ONLY JSON of the form {\"process_id\": \"<id>\"}, using one of the listed ids.");
            sb.AppendLine();
            sb.AppendLine("Candidates:");
            // Each candidate becomes one line with id, title and context separated by pipes, so
            // the model sees the exact id strings it must echo back.
            foreach (var c in candidates)
            {
                var trim = c.Context.Length > MaxCandidateContext ? c.Context.Substring(0, MaxCandidateContext) : c.Context;
                sb.AppendLine($"- id={c.Id} | {c.Titel} | {trim}");
            }
            sb.AppendLine();
            var doc = documentText.Length > MaxDocumentChars ? documentText.Substring(0, MaxDocumentChars) : documentText;
            sb.AppendLine("Document:");
            sb.AppendLine(doc);
            return sb.ToString();
        }

        /// <summary>
        /// Returns a candidate's own Id or null. It never returns an id outside the candidate list,
        /// even if the model replies with one.
        /// </summary>
        public static string ExtractProcessId(string raw, IReadOnlyList<LlmCandidate> candidates)
        {
            // Try strict JSON first — fall back to a scan for ids if the model wrapped them in prose.
            try
            {
                using var doc = JsonDocument.Parse(raw);
                if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                    doc.RootElement.TryGetProperty("process_id", out var prop))
                {
                    var id = prop.GetString();
                    // Matching ignores case, but the candidate's stored Id is returned, so a
                    // lowercased reply still yields the catalogue spelling. A process_id that
                    // matches nothing falls through to the text scan below. So does a non-string
                    // value, whose GetString throws.
                    var match = candidates.FirstOrDefault(c => string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase));
                    if (match != null) return match.Id;
                }
            }
            catch { /* not strict JSON - fall back */ }
            // The first candidate in list order whose id appears anywhere in the reply wins. When
            // one id is contained in another, the earlier-listed candidate is returned.
            var fallback = candidates.FirstOrDefault(c => raw.Contains(c.Id, StringComparison.OrdinalIgnoreCase));
            return fallback?.Id;
        }
    }

    /// <summary>
    /// Talks to a local Ollama daemon using its generate endpoint, asking for a strict JSON response that contains
    /// the chosen <c>process_id</c>. Returns null if the call fails or returns garbage.
    /// </summary>
    public sealed class OllamaLlmProvider : ILlmProvider, IDisposable
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };
        private readonly string _endpoint;
        private readonly string _model;

        public OllamaLlmProvider(string endpoint, string model)
        {
            // Only a null endpoint gets the local default address. Trailing slashes are stripped
            // before the API paths are appended.
            _endpoint = (endpoint ?? "http://localhost:11434").TrimEnd('/');
            _model = string.IsNullOrWhiteSpace(model) ? "gpt-oss:20b" : model;
        }

        public string Name => "ollama:" + _model;

        public bool IsAvailable()
        {
            try
            {
                // A two-second token bounds this probe separately from the 120-second client
                // timeout, so an unreachable daemon is reported quickly. Any exception, including
                // the cancellation, reports unavailable.
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(2));
                var resp = Http.GetAsync(_endpoint + "/api/tags", cts.Token).GetAwaiter().GetResult();
                return resp.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        public string ChooseProcess(string documentText, IReadOnlyList<LlmCandidate> candidates)
        {
            if (candidates == null || candidates.Count == 0) return null;
            try
            {
                var prompt = LlmPrompt.Build(documentText, candidates);
                // stream = false asks for one complete JSON body instead of line-by-line chunks.
                // format = json constrains the generated text to JSON.
                var payload = new { model = _model, prompt, stream = false, format = "json" };
                var json = JsonSerializer.Serialize(payload);
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                var resp = Http.PostAsync(_endpoint + "/api/generate", content).GetAwaiter().GetResult();
                if (!resp.IsSuccessStatusCode) return null;
                var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                using var doc = JsonDocument.Parse(body);
                // The generated text sits in the response field as a string, which
                // ExtractProcessId must parse again.
                if (!doc.RootElement.TryGetProperty("response", out var r)) return null;
                var raw = r.GetString();
                return string.IsNullOrWhiteSpace(raw) ? null : LlmPrompt.ExtractProcessId(raw, candidates);
            }
            catch { return null; }
        }

        public void Dispose() { }
    }

    /// <summary>
    /// Talks to any OpenAI-compatible chat-completions endpoint (cloud or local).
    /// </summary>
    public sealed class OpenAiCompatibleLlmProvider : ILlmProvider, IDisposable
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };
        private readonly string _endpoint;
        private readonly string _apiKey;
        private readonly string _model;

        public OpenAiCompatibleLlmProvider(string endpoint, string apiKey, string model)
        {
            _endpoint = (endpoint ?? "").TrimEnd('/');
            _apiKey = apiKey ?? "";
            // Unlike the endpoint and key, the model is stored as given, with no default.
            _model = model;
        }

        public string Name => "openai:" + _model;

        public bool IsAvailable()
        {
            if (string.IsNullOrWhiteSpace(_endpoint)) return false;
            try
            {
                // Listing models serves as a lightweight probe. It sends the same bearer key as
                // the chat call, so a rejected key also shows as unavailable.
                using var req = new HttpRequestMessage(HttpMethod.Get, _endpoint + "/models");
                if (!string.IsNullOrWhiteSpace(_apiKey)) req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _apiKey);
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(2));
                var resp = Http.SendAsync(req, cts.Token).GetAwaiter().GetResult();
                return resp.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        public string ChooseProcess(string documentText, IReadOnlyList<LlmCandidate> candidates)
        {
            if (candidates == null || candidates.Count == 0 || string.IsNullOrWhiteSpace(_endpoint)) return null;
            try
            {
                var user = LlmPrompt.Build(documentText, candidates);
                // temperature 0 and the json_object response format push the model toward a
                // repeatable, JSON-only answer.
                var payload = new
                {
                    model = _model,
                    temperature = 0,
                    response_format = new { type = "json_object" },
                    messages = new[]
                    {
                        new { role = "system", content = "You are a precise document-classification assistant. Reply with JSON only." },
                        new { role = "user", content = user },
                    },
                };
                var json = JsonSerializer.Serialize(payload);
                using var msg = new HttpRequestMessage(HttpMethod.Post, _endpoint + "/chat/completions");
                msg.Content = new StringContent(json, Encoding.UTF8, "application/json");
                if (!string.IsNullOrWhiteSpace(_apiKey)) msg.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _apiKey);
                var resp = Http.SendAsync(msg).GetAwaiter().GetResult();
                if (!resp.IsSuccessStatusCode) return null;
                var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                using var doc = JsonDocument.Parse(body);
                // Only the first choice is read. A missing, non-array or empty choices field means
                // no answer.
                if (!doc.RootElement.TryGetProperty("choices", out var choices) || choices.ValueKind != JsonValueKind.Array || choices.GetArrayLength() == 0) return null;
                var first = choices[0];
                if (!first.TryGetProperty("message", out var msgEl) || !msgEl.TryGetProperty("content", out var contentEl)) return null;
                var raw = contentEl.GetString();
                return string.IsNullOrWhiteSpace(raw) ? null : LlmPrompt.ExtractProcessId(raw, candidates);
            }
            catch { return null; }
        }

        public void Dispose() { }
    }

    public static class LlmProviderFactory
    {
        public static ILlmProvider Create(ContentMatchOptions opt)
        {
            switch (opt.LlmBackend)
            {
                case LlmBackendMode.Ollama:
                    // The Ollama provider is always created, even without a configured endpoint,
                    // because its constructor supplies a local default.
                    return new OllamaLlmProvider(opt.OllamaEndpoint, opt.LlmModel);
                case LlmBackendMode.OpenAiCompatible:
                    if (string.IsNullOrWhiteSpace(opt.LlmApiEndpoint)) return null;
                    return new OpenAiCompatibleLlmProvider(opt.LlmApiEndpoint, opt.LlmApiKey, opt.LlmModel);
                default:
                    return null;
            }
        }
    }
}
