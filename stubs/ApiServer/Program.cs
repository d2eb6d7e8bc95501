// Plain stand-in for the endpoint-management API, a server that commands other machines and is not
// rebuilt here, and a small working replacement of the maker's update server. It keeps sessions,
// scripts and commands in memory, runs no script on any host, queues commands for hosts marked
// offline, and answers a run of the scan script (the one given a -LicenseKey) with ErrorScanData
// saying the license could not be activated: the scanner's licence server always refuses.
//
// Usage: dotnet ApiServer.dll --port PORT --data data.json --updates FOLDER --cert-out localhost.crt
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

// Serves the clients, hosts and detections of the JSON data file over HTTPS on the loopback
// address only, with a self-signed certificate made afresh at each start, and keeps sessions,
// scripts, commands and tokens only in process memory, so a restart forgets them all.
var options = new Dictionary<string, string>();
for (int i = 0; i + 1 < args.Length; i += 2)
{
    options[args[i].TrimStart('-')] = args[i + 1];
}

int port = int.Parse(options.GetValueOrDefault("port", "5443"));
var data = JsonNode.Parse(File.ReadAllText(options["data"]))!;
var clients = data["clients"]!.AsArray();
var hosts = data["hosts"]!.AsArray();
var detections = data["detections"]!.AsArray();
string updatesFolder = options.GetValueOrDefault("updates", Path.Combine(AppContext.BaseDirectory, "updates"));

var tokens = new ConcurrentDictionary<string, string>();
var sessions = new ConcurrentDictionary<string, JsonObject>();
var scripts = new ConcurrentDictionary<string, JsonObject>();
var commands = new ConcurrentDictionary<string, JsonObject>();
var plain = new JsonSerializerOptions();

// A new key and certificate are made on every start, so a client must trust the PEM written by
// --cert-out from that same run.
var certificate = CreateCertificate();
if (options.TryGetValue("cert-out", out var certOut))
{
    File.WriteAllText(certOut, certificate.ExportCertificatePem());
}

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.UseHttps(certificate)));
var app = builder.Build();

app.Use(async (context, next) =>
{
    string path = context.Request.Path.Value!;
    if (path.StartsWith("/oauth2/") || path.EndsWith("/update") || path.StartsWith("/updates/"))
    {
        await next();
        return;
    }

    string auth = context.Request.Headers.Authorization.ToString();
    if (!auth.StartsWith("Bearer ") || !tokens.ContainsKey(auth.Substring(7)))
    {
        await Errors(401, "access denied, authorization failed").ExecuteAsync(context);
        return;
    }

    await next();
});

app.MapPost("/oauth2/token", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var client = clients.FirstOrDefault(c => (string)c!["client_id"] == form["client_id"] && (string)c!["secret"] == form["client_secret"]);
    if (client == null)
    {
        return Errors(401, "access denied, invalid client");
    }

    string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    // Tokens stay valid until the process ends: expires_in is reported, but nothing here ever
    // removes a token.
    tokens[token] = (string)client["client_id"]!;
    return Results.Json(new { access_token = token, token_type = "bearer", expires_in = 1799 });
});

app.MapGet("/devices/queries/devices/v1", (int? limit) =>
    Resources(hosts.Take(limit ?? 100).Select(h => (JsonNode)h!["device_id"]!.DeepClone())));

app.MapGet("/devices/entities/devices/v1", (HttpRequest request) =>
    Resources(hosts.Where(h => request.Query["ids"].Contains((string)h!["device_id"])).Select(h => h!.DeepClone())));

app.MapGet("/detects/queries/detects/v1", (int? limit) =>
    Resources(detections.Take(limit ?? 100).Select(d => (JsonNode)d!["detection_id"]!.DeepClone())));

app.MapPost("/detects/entities/summaries/GET/v1", async (HttpRequest request) =>
{
    var ids = await ReadIds(request);
    return Resources(detections.Where(d => ids.Contains((string)d!["detection_id"])).Select(d =>
    {
        var detection = d!.DeepClone();
        var host = hosts.First(h => (string)h!["device_id"] == (string)d["device_id"]);
        detection["device"] = new JsonObject { ["device_id"] = (string)host!["device_id"], ["hostname"] = (string)host["hostname"] };
        return detection;
    }));
});

app.MapGet("/real-time-response/queries/sessions/v1", () => Resources(sessions.Keys.Select(k => (JsonNode)k)));

app.MapPost("/real-time-response/entities/sessions/GET/v1", async (HttpRequest request) =>
{
    var ids = await ReadIds(request);
    return Resources(sessions.Where(s => ids.Contains(s.Key)).Select(s => s.Value.DeepClone()));
});

app.MapPost("/real-time-response/entities/sessions/v1", async (HttpRequest request) =>
{
    var body = (await JsonNode.ParseAsync(request.Body))!;
    var host = FindHost((string)body["device_id"]);
    if (host == null)
    {
        return Errors(404, "Could not find the host");
    }

    bool online = (bool)host["online"]!;
    if (!online && body["queue_offline"]?.GetValue<bool>() != true)
    {
        return Errors(400, "The host is offline");
    }

    string id = Guid.NewGuid().ToString();
    string now = DateTime.UtcNow.ToString("O");
    sessions[id] = new JsonObject
    {
        ["id"] = id, ["created_at"] = now, ["updated_at"] = now, ["deleted_at"] = null,
        ["device_id"] = (string)host["device_id"], ["user_uuid"] = Guid.NewGuid().ToString(),
        ["logs"] = new JsonArray(), ["offline_queued"] = !online, ["commands_queued"] = false
    };
    return Resources(new JsonNode[] { new JsonObject { ["session_id"] = id, ["offline_queued"] = !online, ["created_at"] = now } });
});

app.MapGet("/real-time-response/queries/scripts/v1", (string filter) =>
{
    string name = Regex.Match(filter ?? string.Empty, "^name:'(.*)'$").Groups[1].Value;
    return Resources(scripts.Values.Where(s => (string)s["name"] == name).Select(s => s["id"]!.DeepClone()));
});

app.MapGet("/real-time-response/entities/scripts/v1", (HttpRequest request) =>
    Resources(scripts.Values.Where(s => request.Query["ids"].Contains((string)s["id"])).Select(s => s.DeepClone())));

app.MapDelete("/real-time-response/entities/scripts/v1", (HttpRequest request) =>
{
    foreach (string id in request.Query["ids"])
    {
        scripts.TryRemove(id, out _);
    }
    return Resources(Array.Empty<JsonNode>());
});

app.MapPost("/real-time-response/entities/scripts/v1", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    string name = form["name"];
    if (scripts.Values.Any(s => (string)s["name"] == name))
    {
        return Errors(409, "A script with this name already exists");
    }

    string content = form["content"];
    string id = Guid.NewGuid().ToString("N");
    scripts[id] = new JsonObject
    {
        ["id"] = id, ["name"] = name, ["content"] = content, ["permission_type"] = (string)form["permission_type"],
        ["sha256"] = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content))).ToLowerInvariant()
    };
    return Resources(Array.Empty<JsonNode>());
});

app.MapPost("/real-time-response/entities/admin-command/v1", async (HttpRequest request) =>
{
    var body = (await JsonNode.ParseAsync(request.Body))!;
    if (!sessions.TryGetValue((string)body["session_id"] ?? string.Empty, out var session))
    {
        return Errors(404, "Could not find the session");
    }

    string commandString = (string)body["command_string"] ?? string.Empty;
    string scriptName = Regex.Match(commandString, "-CloudFile=\"([^\"]*)\"").Groups[1].Value;
    if (!scripts.Values.Any(s => (string)s["name"] == scriptName))
    {
        return Errors(404, "Could not find the cloud file " + scriptName);
    }

    // A host's online flag is read from the data file and never changes, so a command queued for
    // an offline host keeps complete false and empty output for good.
    bool online = (bool)FindHost((string)session["device_id"])!["online"]!;
    string id = Guid.NewGuid().ToString();
    string now = DateTime.UtcNow.ToString("O");
    commands[id] = new JsonObject
    {
        ["session_id"] = (string)session["id"], ["sequence_id"] = 0, ["cloud_request_id"] = id, ["created_at"] = now,
        ["base_command"] = (string)body["base_command"], ["complete"] = online, ["stdout"] = online ? Run(commandString) : string.Empty,
        ["stderr"] = online && !commandString.Contains("-LicenseKey") ? "This stand-in runs no script on the host." : string.Empty
    };
    lock (session)
    {
        session["logs"]!.AsArray().Add(new JsonObject
        {
            ["base_command"] = (string)body["base_command"], ["created_at"] = now, ["updated_at"] = now,
            ["session_id"] = (string)session["id"], ["cloud_request_id"] = id
        });
        session["commands_queued"] = !online;
    }

    return Resources(new JsonNode[] { new JsonObject { ["session_id"] = (string)session["id"], ["cloud_request_id"] = id, ["queued_command_offline"] = !online, ["created_at"] = now } });
});

app.MapGet("/real-time-response/entities/admin-command/v1", (string cloud_request_id) =>
    commands.TryGetValue(cloud_request_id ?? string.Empty, out var command)
        ? Resources(new[] { command.DeepClone() })
        : Errors(404, "Could not find the command"));

app.MapPost("/{stage:regex(^(production|staging)$)}/update", async (HttpRequest request) =>
{
    var body = (await JsonNode.ParseAsync(request.Body))!;
    var newest = Directory.Exists(updatesFolder)
        ? Directory.GetFiles(updatesFolder).Select(f => (File: f, Version: FileVersion(f))).Where(x => x.Version != null).OrderByDescending(x => x.Version).FirstOrDefault()
        : default;
    // Example: a body semver of "4.6.0-beta+7" is cut to 4.6.0, and a newest file versioned 4.6.1
    // makes the update available.
    if (newest.File == null || newest.Version <= Version.Parse(((string)body["semver"])!.Split('-', '+')[0]))
    {
        return Results.Json(new { Status = "up_to_date" }, plain);
    }

    byte[] content = File.ReadAllBytes(newest.File);
    string name = Path.GetFileName(newest.File);
    string semver = newest.Version.ToString(3);
    var file = new { url = $"https://localhost:{port}/updates/{name}", file_size = content.Length, original_filename = name, content_type = "application/octet-stream" };
    var package = new { name = (string)body["product"], semver, channel = (string)body["installed_packages"]?[0]?["channel"] ?? "stable",
        files = new Dictionary<string, object> { [Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant()] = file } };
    return Results.Json(new { Status = "update_available", Manifest = new { product = (string)body["product"], build = semver, semver, packages = new[] { package } } }, plain);
});

app.MapGet("/updates/{name}", (string name) =>
{
    string path = Path.Combine(updatesFolder, Path.GetFileName(name));
    return File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();
});

app.Run();

JsonNode FindHost(string deviceId) => hosts.FirstOrDefault(h => (string)h!["device_id"] == deviceId);

// The scan script needs a licence activated by the scanner's licence server, which always refuses.
string Run(string commandString) => commandString.Contains("-LicenseKey")
    ? JsonSerializer.Serialize(new { errors = new[] { "The license could not be activated: the license server refused the key." },
        scanType = Regex.Match(commandString, "-ScanType '([^']*)'").Groups[1].Value })
    : string.Empty;

// Package files are named NAME-MAJOR.MINOR.PATCH.EXT.
static Version FileVersion(string file)
{
    var match = Regex.Match(Path.GetFileName(file), @"-(\d+\.\d+\.\d+)\.[^.]+$");
    return match.Success ? Version.Parse(match.Groups[1].Value) : null;
}

static async Task<HashSet<string>> ReadIds(HttpRequest request) =>
    (await JsonNode.ParseAsync(request.Body))!["ids"]!.AsArray().Select(x => (string)x).ToHashSet();

static IResult Resources(IEnumerable<JsonNode> resources) =>
    Results.Json(new JsonObject { ["resources"] = new JsonArray(resources.ToArray()), ["errors"] = new JsonArray() });

static IResult Errors(int code, string message) =>
    Results.Json(new { errors = new[] { new { code, message } } }, statusCode: code);

static X509Certificate2 CreateCertificate()
{
    using var key = RSA.Create(2048);
    var request = new CertificateRequest($"CN=localhost, OU=API stand-in {Guid.NewGuid():N}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var names = new SubjectAlternativeNameBuilder();
    names.AddDnsName("localhost");
    names.AddIpAddress(IPAddress.Loopback);
    request.CertificateExtensions.Add(names.Build());
    request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
    using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
}
