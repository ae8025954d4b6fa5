// Stand-in for an Elasticsearch server (an outside server): it serves the REST calls 016 ElasticFeeder
// makes through Elastic.Clients.Elasticsearch (index exists/create, count, index a document, read it
// back) with basic authentication, and keeps what it receives: each index is a folder under
// StorePath holding one <id>.json per document. Every response carries the X-Elastic-Product header
// the client checks.
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
// The client sends its request bodies gzip-compressed (Content-Encoding: gzip).
builder.Services.AddRequestDecompression();
var app = builder.Build();
app.UseRequestDecompression();

var user = app.Configuration["Elasticsearch:UserName"] ?? "elastic";
var password = app.Configuration["Elasticsearch:Password"] ?? "elastic-local";
var storePath = Path.GetFullPath(app.Configuration["Elasticsearch:StorePath"] ?? Path.Combine(AppContext.BaseDirectory, "received"));
Directory.CreateDirectory(storePath);
var gate = new object();

app.Use(async (context, next) =>
{
    context.Response.Headers["X-Elastic-Product"] = "Elasticsearch";
    var expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
    if (context.Request.Headers.Authorization.ToString() != expected)
    {
        context.Response.StatusCode = 401;
        await context.Response.WriteAsJsonAsync(Error("security_exception", "missing or wrong authentication credentials", 401));
        return;
    }
    await next();
});

string IndexFolder(string index) => Path.Combine(storePath, string.Concat(index.Split(Path.GetInvalidFileNameChars())));

object Error(string type, string reason, int status) => new { error = new { type, reason }, status };

object Shards() => new { total = 1, successful = 1, failed = 0 };

app.MapMethods("/{index}", new[] { "HEAD" }, (string index) =>
    Directory.Exists(IndexFolder(index)) ? Results.Ok() : Results.NotFound());

// Elasticsearch applies the settings and mappings sent in the body when it creates an index; this
// stub ignores the body and only creates the folder.
app.MapPut("/{index}", (string index) =>
{
    lock (gate)
    {
        if (Directory.Exists(IndexFolder(index)))
        {
            return Results.Json(Error("resource_already_exists_exception", $"index [{index}] already exists", 400), statusCode: 400);
        }
        Directory.CreateDirectory(IndexFolder(index));
    }
    return Results.Json(new { acknowledged = true, shards_acknowledged = true, index });
});

app.MapMethods("/{index}/_count", new[] { "GET", "POST" }, (string index) =>
{
    if (!Directory.Exists(IndexFolder(index)))
    {
        return Results.Json(Error("index_not_found_exception", $"no such index [{index}]", 404), statusCode: 404);
    }
    return Results.Json(new { count = Directory.GetFiles(IndexFolder(index), "*.json").Length, _shards = Shards() });
});

async Task<IResult> IndexDocument(string index, string? id, HttpRequest request)
{
    var source = await JsonNode.ParseAsync(request.Body);
    if (source == null)
    {
        return Results.Json(Error("parse_exception", "request body is required", 400), statusCode: 400);
    }
    id ??= Guid.NewGuid().ToString("N");
    var folder = IndexFolder(index);
    string result;
    lock (gate)
    {
        // Indexing into a missing index creates it, as Elasticsearch does by default.
        Directory.CreateDirectory(folder);
        var file = Path.Combine(folder, string.Concat(id.Split(Path.GetInvalidFileNameChars())) + ".json");
        result = File.Exists(file) ? "updated" : "created";
        var stored = new JsonObject
        {
            ["_routing"] = request.Query["routing"].ToString(),
            ["_source"] = source
        };
        File.WriteAllText(file, stored.ToJsonString());
    }
    // Elasticsearch raises _version and _seq_no on each write to a document; this stub always
    // answers version 1, sequence number 0 and primary term 1.
    return Results.Json(new { _index = index, _id = id, _version = 1, result, _shards = Shards(), _seq_no = 0, _primary_term = 1 },
        statusCode: result == "created" ? 201 : 200);
}

app.MapPost("/{index}/_doc", (string index, HttpRequest request) => IndexDocument(index, null, request));
app.MapMethods("/{index}/_doc/{id}", new[] { "PUT", "POST" }, (string index, string id, HttpRequest request) => IndexDocument(index, id, request));

app.MapGet("/{index}/_doc/{id}", (string index, string id) =>
{
    var file = Path.Combine(IndexFolder(index), string.Concat(id.Split(Path.GetInvalidFileNameChars())) + ".json");
    if (!File.Exists(file))
    {
        return Results.Json(new { _index = index, _id = id, found = false }, statusCode: 404);
    }
    var stored = JsonNode.Parse(File.ReadAllText(file))!;
    return Results.Json(new { _index = index, _id = id, _version = 1, found = true, _routing = (string?)stored["_routing"], _source = stored["_source"] });
});

app.Run();
