// Portal replacement: stands in for the VALVOBEX web portal, which cannot be reached here. It answers the six
// endpoints src/Services/PortalApiService.cs calls, working from seed.json (users, form templates, question images).
// Settings (command line, e.g. --TokenLifetimeSeconds 2): SeedFile (default seed.json beside the binary),
// DataDir (default ./data under the content root; exported forms go to <email>.jsonl, registrations to devices.jsonl),
// TokenLifetimeSeconds (default 3600). Bind it to loopback with --urls http://127.0.0.1:5080.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

var app = WebApplication.CreateBuilder(args).Build();
var config = app.Configuration;
var seed = JsonNode.Parse(File.ReadAllText(config["SeedFile"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json")))!;
var lifetime = TimeSpan.FromSeconds(config.GetValue("TokenLifetimeSeconds", 3600));
var dataDir = Path.GetFullPath(config["DataDir"] ?? Path.Combine(app.Environment.ContentRootPath, "data"));
var json = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
var tokens = new ConcurrentDictionary<string, (JsonNode User, DateTime Expires)>();
var exported = new ConcurrentDictionary<string, ConcurrentQueue<JsonNode>>();
var devices = new ConcurrentDictionary<string, string>();
var fileLock = new object();
Directory.CreateDirectory(dataDir);

JsonNode? FindUser(string email) => seed["users"]!.AsArray()
    .FirstOrDefault(u => string.Equals((string?)u!["email"], email.Trim(), StringComparison.OrdinalIgnoreCase));

// The user owning the request's live bearer token, or null.
JsonNode? Caller(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
    var token = header[7..].Trim();
    if (!tokens.TryGetValue(token, out var entry)) return null;
    if (entry.Expires > DateTime.UtcNow) return entry.User;
    tokens.TryRemove(token, out _);
    return null;
}

void Append(string file, JsonNode line)
{
    lock (fileLock) File.AppendAllText(Path.Combine(dataDir, file), line.ToJsonString(json) + "\n");
}

IResult JsonText(JsonNode node) => Results.Text(node.ToJsonString(json), "application/json; charset=utf-8");

app.MapPost("/Auth/login", async (HttpRequest request) =>
{
    if (!request.HasFormContentType) return Results.BadRequest();
    var form = await request.ReadFormAsync();
    var user = FindUser(form["Email"].ToString());
    if (user == null || (string?)user["password"] != form["Password"].ToString()) return Results.Unauthorized();
    if ((bool?)user["disabled"] == true)
        return Results.Json(new { message = "Compte désactivé. Communiquez avec votre administrateur." }, statusCode: 403);
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    tokens[token] = (user, DateTime.UtcNow + lifetime);
    return Results.Json(new { accessToken = token });
});

app.MapGet("/Forms/Filled", (HttpRequest request) =>
{
    if (Caller(request) is not { } user) return Results.Unauthorized();
    var ids = user["forms"]!.AsArray().Select(id => (string?)id).ToHashSet();
    var forms = seed["forms"]!.AsArray().Where(f => ids.Contains((string?)f!["id"])).Select(f => f!.DeepClone());
    return JsonText(new JsonArray(forms.ToArray()));
});

app.MapPost("/Forms/Templates", async (HttpRequest request) =>
{
    if (Caller(request) is not { } user) return Results.Unauthorized();
    JsonNode? form;
    try { form = await JsonNode.ParseAsync(request.Body); }
    catch (JsonException) { return Results.BadRequest(new { message = "Corps JSON invalide." }); }
    if (form is not JsonObject || form["title"] is not JsonValue || form["questions"] is not JsonArray)
        return Results.BadRequest(new { message = "Un formulaire doit avoir « title » et « questions »." });
    var email = (string)user["email"]!;
    exported.GetOrAdd(email, _ => new()).Enqueue(form);
    Append(email + ".jsonl", form);
    return Results.Ok(new { message = "Formulaire reçu." });
});

app.MapGet("/Users/client-name", (HttpRequest request) =>
    Caller(request) is { } user ? Results.Text((string?)user["clientName"] ?? "") : Results.Unauthorized());

app.MapGet("/Forms/Templates/images/{id:int}", (int id, HttpRequest request) =>
{
    if (Caller(request) is null) return Results.Unauthorized();
    return seed["images"]?[id.ToString()] is JsonValue data ? Results.Json(new { imageData = (string?)data }) : Results.NotFound();
});

app.MapPost("/Devices/register", async (HttpRequest request) =>
{
    if (Caller(request) is not { } user) return Results.Unauthorized();
    string? licence;
    try { licence = await JsonSerializer.DeserializeAsync<string>(request.Body); }
    catch (JsonException) { licence = null; }
    if (string.IsNullOrWhiteSpace(licence) || !int.TryParse(request.Query["application"], out var application))
        return Results.BadRequest(new { message = "Numéro de licence ou application manquant." });
    var email = (string)user["email"]!;
    if (devices.TryGetValue(licence, out var owner) && owner == email) return Results.Ok();
    devices[licence] = email;
    Append("devices.jsonl", new JsonObject { ["user"] = email, ["application"] = application, ["licence"] = licence });
    return Results.Ok();
});

app.Run();
