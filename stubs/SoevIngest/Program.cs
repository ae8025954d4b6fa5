// Stand-in for the SOEV AI Document Crawler ingest service (an outside server): it serves the one call
// 027 Soev makes (POST {host}/ingest, Bearer API key, multipart form field "data" holding the
// IngestDocuments JSON) and keeps what it receives: each accepted payload is written to
// <StorePath>/<collection source_id>/<n>.json and listed by GET /ingest/received.
using System.Collections.Concurrent;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

var apiKey = app.Configuration["Soev:ApiKey"] ?? "soev-local-key";
var storePath = Path.GetFullPath(app.Configuration["Soev:StorePath"] ?? Path.Combine(AppContext.BaseDirectory, "received"));
var received = new ConcurrentQueue<JsonElement>();
var counter = 0;

app.MapPost("/ingest", async (HttpRequest request) =>
{
    if (request.Headers.Authorization.ToString() != "Bearer " + apiKey)
    {
        return Results.Unauthorized();
    }
    if (!request.HasFormContentType)
    {
        return Results.BadRequest(new { error = "multipart form with field 'data' expected" });
    }

    var form = await request.ReadFormAsync();
    var data = form["data"].ToString();
    if (string.IsNullOrWhiteSpace(data))
    {
        return Results.BadRequest(new { error = "form field 'data' is empty" });
    }

    JsonElement payload;
    try
    {
        payload = JsonDocument.Parse(data).RootElement.Clone();
    }
    catch (JsonException e)
    {
        return Results.BadRequest(new { error = "invalid JSON: " + e.Message });
    }

    if (!payload.TryGetProperty("collection", out var collection) || !collection.TryGetProperty("source_id", out var sourceIdElement)
        || sourceIdElement.ValueKind != JsonValueKind.String || !payload.TryGetProperty("documents", out var documents)
        || documents.ValueKind != JsonValueKind.Array)
    {
        return Results.BadRequest(new { error = "collection.source_id and documents are required" });
    }

    var sourceId = sourceIdElement.GetString()!;
    var folder = Path.Combine(storePath, string.Concat(sourceId.Split(Path.GetInvalidFileNameChars())));
    Directory.CreateDirectory(folder);
    var n = Interlocked.Increment(ref counter);
    await File.WriteAllTextAsync(Path.Combine(folder, n + ".json"), data);
    received.Enqueue(payload);

    return Results.Ok(new { status = "ok", collection = sourceId, documents = documents.GetArrayLength() });
});

app.MapGet("/ingest/received", () => Results.Ok(received.ToArray()));

app.Run();
