// Stand-in for the ZGW APIs (Zaken, Documenten, Catalogi, Objecten, Objecttypen; outside servers): it answers
// the REST calls of 045 Brateria.Zgw and 047 Brateria.Enterprise.CommonGround under any base path and keeps
// what it receives: each resource is <StorePath>/<collection path>/<uuid>.json, as sent plus its url and uuid.
// - Every call needs "Authorization: Bearer <JWT>" signed (HS256) with Zgw:Secret and not expired; else 401.
// - GET {collection}: the resources whose top-level fields equal the query values (a list field: holds one of
//   the comma-separated values), a page of page_size (default Zgw:PageSize) with count, next and previous.
//   POST {collection}/_zoek does the same with the body's fields (uuid__in: one of these uuids).
// - POST {collection} creates (201); GET, PUT and PATCH (both merge the body) and DELETE {collection}/{uuid}.
// - enkelvoudiginformatieobjecten: inhoud (base64) is kept as the content; inhoud null with bestandsomvang N
//   locks the document and answers with its lock and bestandsdelen of at most Zgw:PartSize bytes, each sent
//   with PUT bestandsdelen/{uuid} (multipart lock + inhoud); POST {uuid}/unlock joins them and unlocks.
//   POST {uuid}/lock locks, GET {uuid}/download returns the content; a locked document changes only with its lock.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

// Serves every request through one catch-all route that first checks the bearer token, then splits
// the path into a collection path, an optional uuid and an optional action. The uuid is the last
// segment, or the one before lock, unlock or download. Records are JSON files in one folder per
// collection under the store path, with each slash of the collection path turned into an
// underscore. Content and uploaded parts sit beside them as .bin files named by the same uuid.
// Every call reads the files again, so nothing is held in memory between requests except the
// configuration. A part upload is handled before the body is read as JSON, because its body is a
// multipart form.
var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

var storePath = Path.GetFullPath(app.Configuration["Zgw:StorePath"] ?? Path.Combine(AppContext.BaseDirectory, "received"));
Directory.CreateDirectory(storePath);
var secret = Encoding.UTF8.GetBytes(app.Configuration["Zgw:Secret"] ?? "");
var defaultPageSize = app.Configuration.GetValue("Zgw:PageSize", 100);
var partSize = app.Configuration.GetValue("Zgw:PartSize", 1024 * 1024L);
const string Documents = "enkelvoudiginformatieobjecten";
string[] notFilters = ["page", "page_size", "expand", "fields", "ordering"];

IResult Json(JsonNode node, int status = 200) => Results.Text(node.ToJsonString(), "application/json", Encoding.UTF8, status);

IResult Problem(int status, string code, string title, string? detail = null) =>
    Json(new JsonObject { ["code"] = code, ["title"] = title, ["status"] = status, ["detail"] = detail }, status);

string Folder(string collection) => Path.Combine(storePath, collection.Replace('/', '_'));

string FileOf(string collection, string id, string extension) => Path.Combine(Folder(collection), id + extension);

JsonObject? Load(string collection, string id) =>
    Guid.TryParse(id, out _) && File.Exists(FileOf(collection, id, ".json")) ? JsonNode.Parse(File.ReadAllText(FileOf(collection, id, ".json")))!.AsObject() : null;

void Save(string collection, JsonObject record)
{
    Directory.CreateDirectory(Folder(collection));
    File.WriteAllText(FileOf(collection, (string)record["uuid"]!, ".json"), record.ToJsonString());
}

IEnumerable<JsonObject> All(string collection) => Directory.Exists(Folder(collection))
    ? Directory.GetFiles(Folder(collection), "*.json").Order(StringComparer.Ordinal).Select(f => JsonNode.Parse(File.ReadAllText(f))!.AsObject())
    : [];

string Url(HttpRequest request, string path) => $"{request.Scheme}://{request.Host}{request.PathBase}/{path}";

string PageUrl(HttpRequest request, int page) => Url(request, request.Path.Value!.TrimStart('/')) + "?" + string.Join("&",
    request.Query.Where(q => q.Key != "page").SelectMany(q => q.Value.Select(v => Uri.EscapeDataString(q.Key) + "=" + Uri.EscapeDataString(v ?? "")))
        .Append("page=" + page));

bool Matches(JsonObject record, string key, string value) => record[key] switch
{
    JsonArray list => value.Split(',').Any(v => list.Any(item => item?.ToString() == v)),
    JsonNode node => node.ToString() == value,
    null => false,
};

IResult Page(HttpRequest request, IEnumerable<JsonObject> records)
{
    var all = records.ToList();
    var size = int.TryParse(request.Query["page_size"], out var s) && s > 0 ? s : defaultPageSize;
    var page = int.TryParse(request.Query["page"], out var p) && p > 0 ? p : 1;
    if (page > 1 && (page - 1) * size >= all.Count)
        return Problem(404, "not_found", "Ongeldige pagina.");
    return Json(new JsonObject
    {
        ["count"] = all.Count,
        ["next"] = page * size < all.Count ? PageUrl(request, page + 1) : null,
        ["previous"] = page > 1 ? PageUrl(request, page - 1) : null,
        ["results"] = new JsonArray(all.Skip((page - 1) * size).Take(size).Select(r => (JsonNode)Public(r)).ToArray()),
    });
}

// The lock ID goes out only in the answers to a create and a lock.
JsonObject Public(JsonObject record)
{
    var copy = record.DeepClone().AsObject();
    copy.Remove("lock");
    return copy;
}

string? Refused(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    if (!header.StartsWith("Bearer ", StringComparison.Ordinal))
        return "No bearer token.";
    var parts = header[7..].Split('.');
    if (parts.Length != 3)
        return "The token is not a JWT.";
    var signature = Base64Url.EncodeToString(HMACSHA256.HashData(secret, Encoding.ASCII.GetBytes(parts[0] + "." + parts[1])));
    if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(signature), Encoding.ASCII.GetBytes(parts[2])))
        return "The token is not signed with the configured secret.";
    var claims = JsonNode.Parse(Base64Url.DecodeFromChars(parts[1]));
    if (claims?["exp"] is JsonValue exp && exp.TryGetValue<long>(out var expires) && expires < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
        return "The token has expired.";
    return null;
}

// Keeps inline content (base64 inhoud), or, for inhoud null and a size, locks the document and lists the parts
// to upload. False when inhoud is not base64.
bool TakeContent(HttpRequest request, string collection, JsonObject document)
{
    var id = (string)document["uuid"]!;
    if (document["inhoud"] is JsonValue inhoud && inhoud.TryGetValue<string>(out var base64) && !base64.StartsWith("http"))
    {
        byte[] content;
        try
        {
            content = Convert.FromBase64String(base64);
        }
        catch (FormatException)
        {
            return false;
        }
        Directory.CreateDirectory(Folder(collection));
        File.WriteAllBytes(FileOf(collection, id, ".bin"), content);
        document["bestandsomvang"] = content.Length;
        document["inhoud"] = document["url"] + "/download";
    }
    else if (document["inhoud"] is null && document["bestandsomvang"]?.GetValue<long>() is > 0 and var size)
    {
        var partsCollection = collection[..^Documents.Length] + "bestandsdelen";
        var lockId = (string?)document["lock"] ?? Guid.NewGuid().ToString("N");
        var parts = new JsonArray();
        for (long offset = 0, number = 1; offset < size; offset += partSize, number++)
        {
            var partId = Guid.NewGuid().ToString();
            Save(partsCollection, new JsonObject { ["uuid"] = partId, ["document"] = id, ["documents"] = collection });
            parts.Add(new JsonObject
            {
                ["url"] = Url(request, partsCollection + "/" + partId), ["volgnummer"] = number,
                ["omvang"] = Math.Min(partSize, size - offset), ["voltooid"] = false, ["lock"] = lockId,
            });
        }
        document["bestandsdelen"] = parts;
        document["lock"] = lockId;
        document["locked"] = true;
    }
    return true;
}

app.Map("/{**path}", async (HttpContext context, string? path) =>
{
    var request = context.Request;
    if (Refused(request) is { } reason)
        return Problem(401, "not_authenticated", "Authenticatiegegevens zijn niet (correct) opgegeven.", reason);

    var segments = (path ?? "").Trim('/').Split('/');
    var method = request.Method;
    var last = segments[^1];
    var itemIndex = Guid.TryParse(last, out _) ? segments.Length - 1
        : segments.Length > 1 && last is "lock" or "unlock" or "download" && Guid.TryParse(segments[^2], out _) ? segments.Length - 2 : -1;
    var collection = string.Join('/', segments[..(itemIndex >= 0 ? itemIndex : last == "_zoek" ? segments.Length - 1 : segments.Length)]);
    var id = itemIndex >= 0 ? segments[itemIndex] : null;
    var action = itemIndex >= 0 && itemIndex < segments.Length - 1 ? last : null;

    // A part of a document upload: the multipart form holds the document's lock and the part's bytes.
    if (id != null && collection.EndsWith("bestandsdelen") && method == "PUT")
    {
        var form = await request.ReadFormAsync();
        var part = Load(collection, id);
        var document = part == null ? null : Load((string)part["documents"]!, (string)part["document"]!);
        var listed = document?["bestandsdelen"]?.AsArray().FirstOrDefault(p => ((string)p!["url"]!).EndsWith(id))?.AsObject();
        if (listed == null)
            return Problem(404, "not_found", "Niet gevonden.");
        if (form["lock"] != (string?)document!["lock"])
            return Problem(400, "incorrect-lock-id", "Incorrect lock ID.");
        if (form.Files["inhoud"] is not { } file || file.Length != listed["omvang"]!.GetValue<long>())
            return Problem(400, "file-size", "De grootte van het bestandsdeel is niet gelijk aan omvang.");
        await using (var target = File.Create(FileOf(collection, id, ".bin")))
            await file.CopyToAsync(target);
        listed["voltooid"] = true;
        Save((string)part!["documents"]!, document);
        var answer = listed.DeepClone().AsObject();
        answer.Remove("lock");
        return Json(answer);
    }

    JsonNode? body = null;
    if (method is "POST" or "PUT" or "PATCH")
    {
        var text = await new StreamReader(request.Body).ReadToEndAsync();
        try
        {
            body = text.Length == 0 ? null : JsonNode.Parse(text);
        }
        catch (JsonException e)
        {
            return Problem(400, "parse_error", "Ongeldige JSON.", e.Message);
        }
    }

    if (id == null && last == "_zoek" && method == "POST")
    {
        var criteria = body as JsonObject ?? [];
        return Page(request, All(collection).Where(r => criteria.All(c => c.Key == "expand" || c.Value == null
            || (c.Key == "uuid__in" ? c.Value.AsArray().Any(u => u?.ToString() == (string?)r["uuid"]) : Matches(r, c.Key, c.Value.ToString())))));
    }

    if (id == null && method == "GET")
        return Page(request, All(collection).Where(r => request.Query.All(q => notFilters.Contains(q.Key) || Matches(r, q.Key, q.Value.ToString()))));

    if (id == null && method == "POST")
    {
        if (body is not JsonObject created)
            return Problem(400, "invalid", "Een JSON-object wordt verwacht.");
        var newId = Guid.NewGuid().ToString();
        created["url"] = Url(request, collection + "/" + newId);
        created["uuid"] = newId;
        if (collection.EndsWith(Documents))
        {
            created["versie"] = 1;
            created["locked"] = false;
            if (!TakeContent(request, collection, created))
                return Problem(400, "invalid", "inhoud is geen base64.");
        }
        Save(collection, created);
        return Json(created, 201);
    }

    var record = id == null ? null : Load(collection, id);
    if (record == null)
        return Problem(404, "not_found", "Niet gevonden.");
    var locked = record["locked"]?.GetValue<bool>() == true;

    switch (method, action)
    {
        case ("GET", null):
            return Json(Public(record));
        case ("GET", "download"):
            return File.Exists(FileOf(collection, id!, ".bin"))
                ? Results.Bytes(File.ReadAllBytes(FileOf(collection, id!, ".bin")), "application/octet-stream")
                : Problem(404, "not_found", "Het document heeft geen inhoud.");
        case ("POST", "lock"):
            if (locked)
                return Problem(400, "existing-lock", "Het document is al gelockt.");
            record["lock"] = Guid.NewGuid().ToString("N");
            record["locked"] = true;
            Save(collection, record);
            return Json(new JsonObject { ["lock"] = (string)record["lock"]! });
        case ("POST", "unlock"):
            if (body?["lock"]?.ToString() != (string?)record["lock"])
                return Problem(400, "incorrect-lock-id", "Incorrect lock ID.");
            if (record["bestandsdelen"] is JsonArray { Count: > 0 } parts)
            {
                if (parts.Any(p => p!["voltooid"]!.GetValue<bool>() != true))
                    return Problem(400, "incomplete-upload", "Niet alle bestandsdelen zijn geüpload.");
                var partsCollection = collection[..^Documents.Length] + "bestandsdelen";
                await using (var content = File.Create(FileOf(collection, id!, ".bin")))
                    foreach (var partId in parts.OrderBy(p => p!["volgnummer"]!.GetValue<long>()).Select(p => ((string)p!["url"]!).Split('/')[^1]))
                    {
                        await using (var piece = File.OpenRead(FileOf(partsCollection, partId, ".bin")))
                            await piece.CopyToAsync(content);
                        File.Delete(FileOf(partsCollection, partId, ".bin"));
                        File.Delete(FileOf(partsCollection, partId, ".json"));
                    }
                record["bestandsdelen"] = new JsonArray();
                record["inhoud"] = record["url"] + "/download";
            }
            record.Remove("lock");
            record["locked"] = false;
            Save(collection, record);
            return Results.NoContent();
        case ("PUT" or "PATCH", null):
            if (body is not JsonObject changes)
                return Problem(400, "invalid", "Een JSON-object wordt verwacht.");
            if (locked && changes["lock"]?.ToString() != (string?)record["lock"])
                return Problem(400, "incorrect-lock-id", "Incorrect lock ID.");
            foreach (var (key, value) in changes)
                if (key is not ("url" or "uuid"))
                    record[key] = value?.DeepClone();
            if (collection.EndsWith(Documents))
            {
                record["versie"] = (record["versie"]?.GetValue<long>() ?? 0) + 1;
                if (changes.ContainsKey("inhoud") && !TakeContent(request, collection, record))
                    return Problem(400, "invalid", "inhoud is geen base64.");
            }
            Save(collection, record);
            return Json(Public(record));
        case ("DELETE", null):
            File.Delete(FileOf(collection, id!, ".json"));
            File.Delete(FileOf(collection, id!, ".bin"));
            return Results.NoContent();
        default:
            return Problem(405, "method_not_allowed", $"{method} is hier niet toegestaan.");
    }
});

app.Run();
