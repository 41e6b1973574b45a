// Stand-in server for everything the launcher reaches over https: the site API (api.example),
// sign-in (auth.example), the Java runtime catalogue and the game-file servers. It listens on
// 127.0.0.1 only and is reached as an HTTPS proxy (see Proxy.cs and README).
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Server.Kestrel.Core;

var port = int.Parse(Environment.GetEnvironmentVariable("STUB_PORT") ?? "8787");
var caPath = Environment.GetEnvironmentVariable("STUB_CA") ?? Path.Combine(Path.GetTempPath(), "ixdavan-stub-ca.pem");

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l =>
{
    l.Protocols = HttpProtocols.Http1;
    l.Use(next => ctx => Proxy.Connect(ctx, next));
}));
var app = builder.Build();
var build = new Build();
var started = DateTimeOffset.UtcNow;
Proxy.WriteCa(caPath);

// ---------- sign-in: auth.example ----------
var accounts = new ConcurrentDictionary<string, (string Nick, string Password, string Uuid)>(StringComparer.OrdinalIgnoreCase);
var tokens = new ConcurrentDictionary<string, string>();
accounts["Steve"] = ("Steve", "steve123", Guid.NewGuid().ToString("N"));

IResult Error(int status, string error, string message) =>
    Results.Json(new { error, errorMessage = message, message }, statusCode: status);

var auth = app.MapGroup("/authserver").RequireHost("auth.example");
auth.MapPost("/authenticate", (JsonObject req) =>
{
    var name = req["username"]?.GetValue<string>() ?? "";
    if (!accounts.TryGetValue(name, out var a) || a.Password != req["password"]?.GetValue<string>())
        return Error(403, "ForbiddenOperationException", "Invalid credentials. Invalid username or password.");
    var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
    tokens[token] = a.Nick;
    var profile = new { id = a.Uuid, name = a.Nick };
    return Results.Json(new { accessToken = token, clientToken = req["clientToken"]?.GetValue<string>(), selectedProfile = profile, availableProfiles = new[] { profile } });
});
auth.MapPost("/validate", (JsonObject req) => tokens.ContainsKey(req["accessToken"]?.GetValue<string>() ?? "")
    ? Results.NoContent() : Error(403, "ForbiddenOperationException", "Invalid token."));
auth.MapPost("/invalidate", (JsonObject req) =>
{
    tokens.TryRemove(req["accessToken"]?.GetValue<string>() ?? "", out _);
    return Results.NoContent();
});

// ---------- site API: api.example ----------
var api = app.MapGroup("/").RequireHost("api.example");
api.MapPost("/api/launcher/auth/register", (JsonObject req) =>
{
    var nick = req["nickname"]?.GetValue<string>() ?? "";
    var password = req["password"]?.GetValue<string>() ?? "";
    if (nick.Length < 3 || password.Length < 6) return Error(422, "invalid", "Invalid nickname or password");
    if (!accounts.TryAdd(nick, (nick, password, Guid.NewGuid().ToString("N"))))
        return Error(409, "conflict", "Nickname already taken");
    Console.WriteLine($"registered {nick}");
    return Results.Json(new { ok = true });
});
api.MapGet("/api/launcher/manifest", () => Results.Content(build.Manifest.ToJsonString(), "application/json"));
api.MapGet("/files/{**path}", (string path) =>
{
    var full = Path.GetFullPath(Path.Combine(build.Root, path));
    return full.StartsWith(build.Root + Path.DirectorySeparatorChar) && File.Exists(full)
        ? Results.File(full, "application/octet-stream", enableRangeProcessing: true)
        : Results.NotFound();
});
api.MapGet("/api/launcher/news", () => Results.File(Path.Combine(build.Root, "news.json"), "application/json"));
api.MapGet("/api/launcher/version", () => Results.Json(new
{
    version = build.Manifest["buildNumber"]!.GetValue<int>(),
    generatedAtUtc = started,
    filesCount = build.Manifest["files"]!.AsArray().Count,
    modsCount = build.ModsCount,
    launcherRelease = new
    {
        version = "1.1.0",
        severity = "high",
        message = "Исправлена загрузка модов и ускорена проверка файлов.",
        downloadUrl = "https://api.example/download/launcher",
    },
}));

var reports = new ConcurrentDictionary<string, long>();
long lastId = 0;
api.MapPost("/api/launcher/crash-reports", async (HttpRequest req) =>
{
    var body = await new StreamReader(req.Body).ReadToEndAsync();
    if (Encoding.UTF8.GetByteCount(body) > 256 * 1024 + 4096) return Error(413, "too_large", "Report too large");
    JsonObject? o;
    try { o = JsonNode.Parse(body) as JsonObject; } catch (JsonException) { o = null; }
    var text = o?["text"]?.GetValue<string>();
    if (o?["schema"]?.GetValue<int>() != 1 || text == null ||
        o["sha256"]?.GetValue<string>() != Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text))))
        return Error(400, "bad_request", "Bad schema or sha256");
    if (Encoding.UTF8.GetByteCount(text) > 256 * 1024) return Error(413, "too_large", "Report too large");
    var sha = o["sha256"]!.GetValue<string>();
    var duplicate = !reports.TryAdd(sha, Interlocked.Increment(ref lastId));
    Console.WriteLine($"crash report #{reports[sha]}{(duplicate ? " (duplicate)" : "")}: kind={o["kind"]} file={o["fileName"]} " +
                      $"player={o["player"]} exitCode={o["exitCode"]} auth={req.Headers.Authorization}\n{text}\n-- end of report");
    return Results.Json(new { id = reports[sha], duplicate });
});

// ---------- Java runtime catalogue: api.adoptium.net ----------
app.MapGet("/v3/assets/latest/25/hotspot", () => Results.Json(new[]
{
    new Dictionary<string, object>
    {
        // Adoptium's asset entries carry more fields, such as version and vendor, and its package
        // link points away from api.adoptium.net; here the link leads to the route below.
        ["binary"] = new { package = new { name = Build.JavaArchive, link = $"https://api.adoptium.net/v3/binary/{Build.JavaArchive}",
                                           checksum = Convert.ToHexStringLower(SHA256.HashData(build.Java)), size = build.Java.Length } },
        ["release_name"] = "jdk-25+36",
    },
})).RequireHost("api.adoptium.net");
app.MapGet("/v3/binary/" + Build.JavaArchive, () => Results.Bytes(build.Java, "application/gzip")).RequireHost("api.adoptium.net");

// ---------- game files: piston-meta.mojang.com, resources.download.minecraft.net ----------
app.MapGet("/mc/game/version_manifest_v2.json", () => Results.Content(build.VersionList.ToJsonString(), "application/json"))
    .RequireHost("piston-meta.mojang.com");
// Only the hash is checked; kind and name are ignored, so any file name under a known hash is
// served.
app.MapGet("/v1/{kind}/{sha1}/{name}", (string sha1) =>
    build.Mojang.TryGetValue(sha1, out var data) ? Results.Bytes(data) : Results.NotFound()).RequireHost("piston-meta.mojang.com");
// Any prefix is accepted here, while resources.download.minecraft.net files each object under the
// first two hex digits of its hash.
app.MapGet("/{prefix}/{hash}", (string hash) =>
    build.Mojang.TryGetValue(hash, out var data) ? Results.Bytes(data) : Results.NotFound()).RequireHost("resources.download.minecraft.net");

Console.WriteLine($"Ixdavan stand-in server on 127.0.0.1:{port}");
Console.WriteLine($"export HTTPS_PROXY=http://127.0.0.1:{port} SSL_CERT_FILE={caPath}");
app.Run();
