// STAND-IN for the two servers the NLM talks to, which cannot be had here.
//
// 1. The ZENRATOR licence server (/v27/public/**, the enrollment handshake included): a plain
//    stand-in that ALWAYS refuses, with 403 and a {code, message} body (enrollment answers
//    ENROLL_QLM_SEAT_REQUIRED). No setting, key or request makes it accept.
// 2. The log-ingestion service that LogsClient posts to (routes at the top of LogsClient.cs): a
//    working replacement. It registers installs by seed, and appends each well-formed event array
//    to events.jsonl (one record a line) in the folder named by the setting IngestFolder
//    (--IngestFolder or the IngestFolder environment variable; default ./ingest). A malformed
//    batch gets 400; a batch from an unregistered install gets 401.
//
// Start: dotnet run --project stubs/Server -- --urls http://127.0.0.1:5080
using System.Collections.Concurrent;
using System.Text.Json;

var app = WebApplication.CreateBuilder(args).Build();
var folder = Path.GetFullPath(app.Configuration["IngestFolder"] ?? "ingest");
Directory.CreateDirectory(folder);
var installsFile = Path.Combine(folder, "installs.txt");
var eventsFile = Path.Combine(folder, "events.jsonl");
var installs = new ConcurrentDictionary<string, bool>(
    (File.Exists(installsFile) ? File.ReadAllLines(installsFile) : []).Select(s => KeyValuePair.Create(s, true)));
var fileGate = new object();

app.MapPost("/v27/public/handshakes/enroll", () => Refuse(
    "ENROLL_QLM_SEAT_REQUIRED", "This stand-in licence server enrolls no install: activate this machine in QLM first."));
app.Map("/v27/public/{**route}", (string? route) => Refuse(
    "LICENSE_REFUSED", $"This stand-in licence server refuses every request ({route})."));

app.MapPost("/v1/logs/installs", async (HttpRequest request) =>
{
    using var body = await TryParseAsync(request);
    if (body?.RootElement is not { ValueKind: JsonValueKind.Object } root
        || !root.TryGetProperty("seedHex", out var seed)
        || seed.GetString() is not { Length: > 0 } seedHex
        || !seedHex.All(Uri.IsHexDigit))
    {
        return Results.BadRequest(new { code = "BAD_REGISTRATION", message = "seedHex (hex) is required." });
    }

    if (installs.TryAdd(seedHex, true))
    {
        lock (fileGate)
        {
            File.AppendAllLines(installsFile, [seedHex]);
        }
    }

    return Results.Created((string?)null, new { registered = true });
});

app.MapPost("/v1/logs/events", async (HttpRequest request) =>
{
    var seed = request.Headers["X-ZENRATOR-Install-Seed"].ToString();
    if (!installs.ContainsKey(seed))
    {
        return Results.Json(new { code = "INSTALL_NOT_REGISTERED", message = "Register the install first." }, statusCode: 401);
    }

    using var body = await TryParseAsync(request);
    if (body?.RootElement is not { ValueKind: JsonValueKind.Array } batch
        || batch.EnumerateArray().Any(e => e.ValueKind != JsonValueKind.Object
            || !e.TryGetProperty("event_id", out var id) || id.ValueKind != JsonValueKind.String))
    {
        return Results.BadRequest(new { code = "MALFORMED_BATCH", message = "A JSON array of event records is required." });
    }

    var lines = batch.EnumerateArray().Select(e => e.GetRawText()).ToList();
    lock (fileGate)
    {
        File.AppendAllLines(eventsFile, lines);
    }

    return Results.Accepted((string?)null, new { accepted = lines.Count });
});

app.Run();

static IResult Refuse(string code, string message) => Results.Json(new { code, message }, statusCode: 403);

static async Task<JsonDocument?> TryParseAsync(HttpRequest request)
{
    try
    {
        return await JsonDocument.ParseAsync(request.Body);
    }
    catch (JsonException)
    {
        return null;
    }
}
