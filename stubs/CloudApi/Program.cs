// Stand-in for the Calsatix cloud API, which cannot be had here.
//
// Serves the operations the nori CLI calls (NoriApiClient) from a catalog JSON file read at start,
// and records the telemetry it receives. No answer is written into this code: policies, controls,
// sub-agents, objectives, evidence requirements, wiki topics and dependencies and classification
// knowledge all come from the catalog. Binds to 127.0.0.1 only.
//
//   dotnet run --project stubs/CloudApi -- --port 5055 --catalog stubs/catalog.sample.json \
//       --telemetry telemetry.jsonl [--api-key KEY]
//   (or, once built: dotnet stubs/out/CloudApi/CloudApi.dll --port 5055 --catalog ... --telemetry ...)
//
// Routes (unknown policy or control id: 404 with an ErrorDto body):
//   GET  /api/policies/{id}                      PolicyDetailsDto: the policy without its "wikiTopics"
//                                                and "classification", each control without its "task"
//   GET  /api/policies/{id}/controls/{controlId} ControlTaskDto: the control's "task"; "controlId" and
//                                                "applicability" default to the control's own
//   POST /api/policies/{id}/wiki-dependencies    body: JSON array of control ids; answer: the union of
//                                                their tasks' and sub-agents' "wikiDependencies"
//   GET  /api/policies/{id}/wiki-topics          the policy's "wikiTopics"
//   GET  /api/policies/{id}/classification       the policy's "classification" (404 when it has none)
//   POST /api/telemetry/analysis-runs            appends {receivedAt, route, tenantId, body} as one
//   POST /api/telemetry/wiki-runs                JSON line to the telemetry file; answers 204
//
// Catalog: { "policies": [ { <PolicyDetailsDto fields>, "controls": [ { <PolicyControlLightDto
// fields>, "task": { <ControlTaskDto fields> } } ], "wikiTopics": [ <WikiTopicDto> ],
// "classification": { <PolicyClassificationDto> } } ] }, all in the API's camelCase shape.
// With --api-key, a request must carry that key as x-api-key or as a bearer token (else 401).

using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

var options = CommandLine.Parse(args);
if (options is null)
{
    Console.Error.WriteLine(
        "usage: CloudApi --catalog FILE [--port N (5055)] [--telemetry FILE (telemetry.jsonl)] [--api-key KEY]");
    return 2;
}

Catalog catalog;
try
{
    catalog = Catalog.Load(options.CatalogPath);
}
catch (Exception ex) when (ex is IOException or JsonException or InvalidDataException or UnauthorizedAccessException)
{
    Console.Error.WriteLine($"cannot load catalog {options.CatalogPath}: {ex.Message}");
    return 1;
}

var telemetryPath = Path.GetFullPath(options.TelemetryPath);
Directory.CreateDirectory(Path.GetDirectoryName(telemetryPath)!);
var telemetryLock = new SemaphoreSlim(1, 1);

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = [] });
builder.Logging.ClearProviders();
var app = builder.Build();

// One console line per request; the key check when a key was given.
app.Use(async (context, next) =>
{
    if (options.ApiKey is { } key && !Authorized(context.Request, key))
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
    }
    else
    {
        await next(context);
    }
    Console.WriteLine($"{context.Request.Method} {context.Request.Path} -> {context.Response.StatusCode}");
});

app.MapGet("/api/policies/{id}", (string id) =>
    catalog.TryGetPolicy(id, out var policy) ? Json(Catalog.Details(policy)) : NotFound($"Policy '{id}' does not exist."));

app.MapGet("/api/policies/{id}/controls/{controlId}", (string id, string controlId) =>
{
    if (!catalog.TryGetPolicy(id, out var policy)) return NotFound($"Policy '{id}' does not exist.");
    var control = Catalog.FindControl(policy, controlId);
    return control is null
        ? NotFound($"Control '{controlId}' does not exist in policy '{id}'.")
        : Json(Catalog.ControlTask(control));
});

app.MapPost("/api/policies/{id}/wiki-dependencies", async (string id, HttpRequest request) =>
{
    if (!catalog.TryGetPolicy(id, out var policy)) return NotFound($"Policy '{id}' does not exist.");
    var body = await ReadJsonAsync(request);
    if (body is not JsonArray ids || ids.Any(n => n is not JsonValue v || !v.TryGetValue<string>(out _)))
        return BadRequest("The body must be a JSON array of control identifiers.");

    var requested = ids.Select(n => n!.GetValue<string>()).ToList();
    var unknown = requested.Where(c => Catalog.FindControl(policy, c) is null).Distinct().ToList();
    if (unknown.Count > 0)
        return NotFound($"Control(s) {string.Join(", ", unknown)} do not exist in policy '{id}'.");

    var topics = new List<string>();
    foreach (var controlId in requested)
    {
        foreach (var topic in Catalog.WikiDependencies(Catalog.FindControl(policy, controlId)!))
        {
            if (!topics.Contains(topic, StringComparer.Ordinal)) topics.Add(topic);
        }
    }
    return Json(new JsonArray(topics.Select(t => (JsonNode?)JsonValue.Create(t)).ToArray()));
});

app.MapGet("/api/policies/{id}/wiki-topics", (string id) =>
    catalog.TryGetPolicy(id, out var policy)
        ? Json(policy["wikiTopics"]?.DeepClone() ?? new JsonArray())
        : NotFound($"Policy '{id}' does not exist."));

app.MapGet("/api/policies/{id}/classification", (string id) =>
{
    if (!catalog.TryGetPolicy(id, out var policy)) return NotFound($"Policy '{id}' does not exist.");
    return policy["classification"] is JsonObject classification
        ? Json(classification.DeepClone())
        : NotFound($"Policy '{id}' has no classification knowledge.");
});

foreach (var route in new[] { "/api/telemetry/analysis-runs", "/api/telemetry/wiki-runs" })
{
    app.MapPost(route, async (HttpRequest request) =>
    {
        var body = await ReadJsonAsync(request);
        if (body is not JsonObject) return BadRequest("The body must be a JSON object.");

        var line = new JsonObject
        {
            ["receivedAt"] = DateTimeOffset.UtcNow.ToString("O"),
            ["route"] = route.TrimStart('/'),
            ["tenantId"] = request.Headers["AUTH_TENANT_ID"].FirstOrDefault(),
            ["body"] = body,
        };
        await telemetryLock.WaitAsync();
        try
        {
            await File.AppendAllTextAsync(telemetryPath, line.ToJsonString(Catalog.WriteOptions) + "\n");
        }
        finally
        {
            telemetryLock.Release();
        }
        return Results.NoContent();
    });
}

app.MapFallback((HttpContext context) => NotFound($"No route {context.Request.Method} {context.Request.Path}."));

Console.WriteLine(
    $"Calsatix cloud API stand-in on http://127.0.0.1:{options.Port} — catalog {Path.GetFullPath(options.CatalogPath)} " +
    $"({catalog.PolicyIds.Count} policies), telemetry {telemetryPath}");
await app.RunAsync($"http://127.0.0.1:{options.Port}");
return 0;

static IResult Json(JsonNode node) => Results.Text(node.ToJsonString(Catalog.WriteOptions), "application/json");

static IResult Error(int status, string code, string description) => Results.Text(
    new JsonObject { ["error"] = code, ["error_description"] = description }.ToJsonString(Catalog.WriteOptions),
    "application/json",
    statusCode: status);

static IResult NotFound(string description) => Error(StatusCodes.Status404NotFound, "NotFound", description);

static IResult BadRequest(string description) => Error(StatusCodes.Status400BadRequest, "SpecValidationError", description);

static async Task<JsonNode?> ReadJsonAsync(HttpRequest request)
{
    try
    {
        return await JsonNode.ParseAsync(request.Body);
    }
    catch (JsonException)
    {
        return null;
    }
}

static bool Authorized(HttpRequest request, string key) =>
    string.Equals(request.Headers["x-api-key"].FirstOrDefault(), key, StringComparison.Ordinal)
    || string.Equals(request.Headers.Authorization.FirstOrDefault(), "Bearer " + key, StringComparison.Ordinal);

/// <summary>The command line.</summary>
sealed record CommandLine(int Port, string CatalogPath, string TelemetryPath, string? ApiKey)
{
    public static CommandLine? Parse(string[] args)
    {
        int port = 5055;
        string? catalog = null, telemetry = "telemetry.jsonl", apiKey = null;
        for (var i = 0; i < args.Length; i++)
        {
            var value = i + 1 < args.Length ? args[i + 1] : null;
            switch (args[i])
            {
                case "--port" when int.TryParse(value, out port) && port is > 0 and < 65536: i++; break;
                case "--catalog" when value is not null: catalog = value; i++; break;
                case "--telemetry" when value is not null: telemetry = value; i++; break;
                case "--api-key" when value is not null: apiKey = value; i++; break;
                default: return null;
            }
        }
        return catalog is null ? null : new CommandLine(port, catalog, telemetry, apiKey);
    }
}

/// <summary>The catalog file: policies by id, each a JSON object in the API's camelCase shape.</summary>
sealed class Catalog
{
    private static readonly string[] PolicyOnlyKeys = ["wikiTopics", "classification"];

    /// <summary>Answers and telemetry lines keep the catalog's text readable (no \uXXXX for quotes or dashes).</summary>
    public static readonly JsonSerializerOptions WriteOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private readonly Dictionary<Guid, JsonObject> _policies;

    private Catalog(Dictionary<Guid, JsonObject> policies) => _policies = policies;

    public IReadOnlyList<Guid> PolicyIds => _policies.Keys.ToList();

    public static Catalog Load(string path)
    {
        var root = JsonNode.Parse(
            File.ReadAllText(path),
            documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        if (root?["policies"] is not JsonArray policies)
            throw new InvalidDataException("the catalog has no \"policies\" array");

        var byId = new Dictionary<Guid, JsonObject>();
        foreach (var node in policies)
        {
            if (node is not JsonObject policy || !Guid.TryParse(Text(policy["id"]), out var id))
                throw new InvalidDataException("every policy needs an \"id\" that is a GUID");
            if (!byId.TryAdd(id, policy))
                throw new InvalidDataException($"policy {id} is listed twice");

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var control in Controls(policy))
            {
                var controlId = Text(control["controlIdentifier"]);
                if (string.IsNullOrWhiteSpace(controlId) || !seen.Add(controlId))
                    throw new InvalidDataException(
                        $"policy {id}: every control needs a unique \"controlIdentifier\" (got '{controlId}')");
            }
        }
        return new Catalog(byId);
    }

    public bool TryGetPolicy(string id, out JsonObject policy)
    {
        policy = null!;
        return Guid.TryParse(id, out var guid) && _policies.TryGetValue(guid, out policy!);
    }

    public static JsonObject? FindControl(JsonObject policy, string controlId) =>
        Controls(policy).FirstOrDefault(c =>
            string.Equals(Text(c["controlIdentifier"]), controlId, StringComparison.OrdinalIgnoreCase));

    /// <summary>The policy as GET api/policies/{id} lists it.</summary>
    public static JsonObject Details(JsonObject policy)
    {
        var details = (JsonObject)policy.DeepClone();
        foreach (var key in PolicyOnlyKeys) details.Remove(key);
        if (details["controls"] is JsonArray controls)
        {
            foreach (var control in controls.OfType<JsonObject>()) control.Remove("task");
        }
        return details;
    }

    /// <summary>The control's task definition, filled from the control where the task leaves it out.</summary>
    public static JsonObject ControlTask(JsonObject control)
    {
        var task = control["task"]?.DeepClone() as JsonObject ?? new JsonObject();
        if (task["controlId"] is null) task["controlId"] = control["controlIdentifier"]?.DeepClone();
        if (task["applicability"] is null) task["applicability"] = control["applicability"]?.DeepClone() ?? new JsonArray();
        return task;
    }

    /// <summary>The wiki topics a control needs: its task's, then its sub-agents' own.</summary>
    public static IEnumerable<string> WikiDependencies(JsonObject control)
    {
        var task = control["task"] as JsonObject;
        var lists = new List<JsonNode?> { task?["wikiDependencies"] };
        lists.AddRange((task?["subAgents"] as JsonArray ?? []).Select(a => a?["wikiDependencies"]));
        return lists
            .OfType<JsonArray>()
            .SelectMany(a => a)
            .Select(Text)
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .Select(t => t!);
    }

    private static IEnumerable<JsonObject> Controls(JsonObject policy) =>
        (policy["controls"] as JsonArray ?? []).OfType<JsonObject>();

    private static string? Text(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
}
