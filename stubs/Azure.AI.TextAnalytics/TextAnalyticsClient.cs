// Stand-in for Azure.AI.TextAnalytics: TextAnalyticsClient.RecognizeEntities, sent to the Azure AI Language
// REST endpoint (POST {endpoint}/language/:analyze-text, kind EntityRecognition) with HttpClient and the
// subscription key of the AzureKeyCredential. Offsets are UTF-16 code units, as the library asks for.
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace Azure.AI.TextAnalytics
{
    public class TextAnalyticsClient
    {
        private const string ApiVersion = "2023-04-01";
        private const string DefaultLanguage = "en";

        private static readonly HttpClient Http = new HttpClient();

        private readonly Uri _endpoint;
        private readonly AzureKeyCredential _credential;

        public TextAnalyticsClient(Uri endpoint, AzureKeyCredential credential)
        {
            _endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
            _credential = credential ?? throw new ArgumentNullException(nameof(credential));
        }

        /// <summary>
        /// Unlike the library, which rejects an empty document with an ArgumentException and
        /// retries failed requests through its pipeline, this stub sends any non-null document
        /// once, with no retries.
        /// </summary>
        public virtual Response<CategorizedEntityCollection> RecognizeEntities(string document, string language = default,
            CancellationToken cancellationToken = default)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));

            var body = new
            {
                kind = "EntityRecognition",
                parameters = new { modelVersion = "latest", stringIndexType = "Utf16CodeUnit" },
                analysisInput = new
                {
                    documents = new[] { new { id = "0", language = language ?? DefaultLanguage, text = document } }
                }
            };

            var uri = new Uri(_endpoint, "language/:analyze-text?api-version=" + ApiVersion);
            using var request = new HttpRequestMessage(HttpMethod.Post, uri)
            {
                Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
            };
            request.Headers.Add("Ocp-Apim-Subscription-Key", _credential.Key);

            using var response = Http.Send(request, cancellationToken);
            using var reader = new StreamReader(response.Content.ReadAsStream(cancellationToken));
            var text = reader.ReadToEnd();
            if (!response.IsSuccessStatusCode)
            {
                throw new RequestFailedException((int)response.StatusCode, "Service request failed: " + text);
            }

            using var json = JsonDocument.Parse(text);
            var results = json.RootElement.GetProperty("results");
            if (results.TryGetProperty("errors", out var errors) && errors.GetArrayLength() > 0)
            {
                throw new RequestFailedException(errors[0].GetRawText());
            }

            var entities = new List<CategorizedEntity>();
            foreach (var doc in results.GetProperty("documents").EnumerateArray())
            {
                foreach (var e in doc.GetProperty("entities").EnumerateArray())
                {
                    entities.Add(new CategorizedEntity(
                        e.GetProperty("text").GetString(),
                        new EntityCategory(e.GetProperty("category").GetString()),
                        e.TryGetProperty("subcategory", out var sub) ? sub.GetString() : null,
                        e.GetProperty("confidenceScore").GetDouble(),
                        e.GetProperty("offset").GetInt32(),
                        e.GetProperty("length").GetInt32()));
                }
            }

            // The response is built without the HTTP response, so GetRawResponse() returns null
            // here, unlike the library.
            return Response.FromValue(new CategorizedEntityCollection(entities), null);
        }
    }
}
