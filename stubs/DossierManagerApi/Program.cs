// Stand-in for the Dossier Manager API (an outside server): it serves the calls 001 DossierManager makes
// (X-API-Key header on each) and keeps what it receives. Dossiers, documents, states, metadata and
// transactions are held in memory and written to <StorePath>/state.json after each change; uploaded
// files go to <StorePath>/files/<document id>/. GET /api/received returns the whole state.
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

var apiKey = app.Configuration["DossierManager:ApiKey"] ?? "dossiermanager-local-key";
var storePath = Path.GetFullPath(app.Configuration["DossierManager:StorePath"] ?? Path.Combine(AppContext.BaseDirectory, "received"));
Directory.CreateDirectory(storePath);

var gate = new object();
var dossiers = new List<JsonObject>();
var documents = new List<JsonObject>();
var calls = new List<JsonObject>();

void Save()
{
    var state = new JsonObject
    {
        ["dossiers"] = new JsonArray(dossiers.Select(d => (JsonNode)d.DeepClone()).ToArray()),
        ["documents"] = new JsonArray(documents.Select(d => (JsonNode)d.DeepClone()).ToArray()),
        ["calls"] = new JsonArray(calls.Select(c => (JsonNode)c.DeepClone()).ToArray())
    };
    File.WriteAllText(Path.Combine(storePath, "state.json"), state.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
}

bool Authorized(HttpRequest request) => request.Headers["X-API-Key"].ToString() == apiKey;

JsonObject FormToJson(IFormCollection form)
{
    var o = new JsonObject();
    foreach (var (key, values) in form)
    {
        o[key] = values.Count > 1 ? new JsonArray(values.Select(v => (JsonNode)JsonValue.Create(v)!).ToArray()) : JsonValue.Create(values.ToString());
    }
    return o;
}

async Task<List<string>> StoreFiles(IFormCollection form, Guid documentId)
{
    var names = new List<string>();
    foreach (var file in form.Files)
    {
        var folder = Path.Combine(storePath, "files", documentId.ToString());
        Directory.CreateDirectory(folder);
        var target = Path.Combine(folder, Path.GetFileName(file.FileName));
        await using var fs = File.Create(target);
        await file.CopyToAsync(fs);
        names.Add(target);
    }
    return names;
}

void Record(string call, JsonNode body)
{
    calls.Add(new JsonObject { ["call"] = call, ["at"] = DateTime.UtcNow.ToString("o"), ["body"] = body });
}

async Task<JsonNode?> ReadJson(HttpRequest request) => await JsonNode.ParseAsync(request.Body);

app.MapGet("/api/dossiers/v1/dossier/GetByCaseId", (HttpRequest request) =>
{
    if (!Authorized(request)) return Results.Unauthorized();
    var caseId = request.Query["CaseId"].ToString();
    lock (gate)
    {
        Record("GetByCaseId", JsonValue.Create(caseId)!);
        var dossier = dossiers.FirstOrDefault(d => (string?)d["caseId"] == caseId);
        // No body means no dossier was found.
        return dossier == null ? Results.Ok() : Results.Json(new { id = (int)dossier["id"]! });
    }
});

app.MapPost("/api/dossiermanager/v1/dossier/external", async (HttpRequest request) =>
{
    if (!Authorized(request)) return Results.Unauthorized();
    var body = await ReadJson(request);
    var dto = body?["Dossier"] ?? body?["dossier"];
    if (dto == null) return Results.BadRequest(new { error = "Dossier is required" });
    lock (gate)
    {
        var id = dossiers.Count + 1;
        dossiers.Add(new JsonObject
        {
            ["id"] = id,
            // RestSharp writes camelCase names; other clients may keep the DTO's PascalCase.
            ["caseId"] = (string?)(dto["CaseId"] ?? dto["caseId"]),
            ["request"] = dto.DeepClone()
        });
        Record("CreateDossier", body!.DeepClone());
        Save();
        return Results.Json(new { dossierId = id });
    }
});

app.MapPost("/api/dossiermanager/v1/document/external", async (HttpRequest request) =>
{
    if (!Authorized(request)) return Results.Unauthorized();
    var form = await request.ReadFormAsync();
    if (!int.TryParse(form["Document.DossierId"], out var dossierId) || dossiers.All(d => (int)d["id"]! != dossierId))
        return Results.BadRequest(new { error = "unknown Document.DossierId" });
    var id = Guid.NewGuid();
    var files = await StoreFiles(form, id);
    lock (gate)
    {
        documents.Add(new JsonObject
        {
            ["id"] = id.ToString(),
            ["dossierId"] = dossierId,
            ["fields"] = FormToJson(form),
            ["files"] = new JsonArray(files.Select(f => (JsonNode)JsonValue.Create(f)!).ToArray())
        });
        Record("CreateDocument", JsonValue.Create(id.ToString())!);
        Save();
    }
    return Results.Json(new { documentId = id });
});

app.MapPost("/api/dossiermanager/v1/document/Child", async (HttpRequest request) =>
{
    if (!Authorized(request)) return Results.Unauthorized();
    var form = await request.ReadFormAsync();
    var id = Guid.NewGuid();
    var files = await StoreFiles(form, id);
    lock (gate)
    {
        documents.Add(new JsonObject
        {
            ["id"] = id.ToString(),
            ["parentId"] = form["Document.ParentId"].ToString(),
            ["dossierId"] = int.TryParse(form["Document.DossierId"], out var dossierId) ? dossierId : null,
            ["fields"] = FormToJson(form),
            ["files"] = new JsonArray(files.Select(f => (JsonNode)JsonValue.Create(f)!).ToArray())
        });
        Record("CreateChildDocument", JsonValue.Create(id.ToString())!);
        Save();
    }
    return Results.Json(new { id });
});

app.MapPost("/api/dossiermanager/v1/document/file", async (HttpRequest request) =>
{
    if (!Authorized(request)) return Results.Unauthorized();
    var form = await request.ReadFormAsync();
    if (!Guid.TryParse(form["DocumentId"], out var documentId)) return Results.BadRequest(new { error = "DocumentId is required" });
    var files = await StoreFiles(form, documentId);
    lock (gate)
    {
        var fields = FormToJson(form);
        fields["files"] = new JsonArray(files.Select(f => (JsonNode)JsonValue.Create(f)!).ToArray());
        Record("CreateOrUpdateDocumentFile", fields);
        Save();
    }
    return Results.Ok();
});

async Task<IResult> RecordJson(HttpRequest request, string call)
{
    if (!Authorized(request)) return Results.Unauthorized();
    var body = await ReadJson(request);
    if (body == null) return Results.BadRequest(new { error = "JSON body expected" });
    lock (gate)
    {
        Record(call, body.DeepClone());
        Save();
    }
    return Results.Ok();
}

app.MapPost("/api/dossiers/v1/document/FinalizeTransaction", (HttpRequest request) => RecordJson(request, "FinalizeTransaction"));
app.MapPut("/api/dossiers/v1/document/State", (HttpRequest request) => RecordJson(request, "UpdateDocumentState"));
app.MapPut("/api/dossiers/v1/document/Metadata", (HttpRequest request) => RecordJson(request, "UpdateDocumentMetadata"));
app.MapPatch("/api/dossiers/v1/document/Metadata", (HttpRequest request) => RecordJson(request, "UpdateDocumentMetadata"));

app.MapGet("/api/received", () =>
{
    lock (gate)
    {
        return Results.Json(new { dossiers, documents, calls });
    }
});

app.Run();
