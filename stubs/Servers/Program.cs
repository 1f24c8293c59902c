// Stand-in for the outside services the app calls over HTTPS, on one port: the sign-in service (api.mapservice.example,
// mapservice.example), the stats API (api.stats-board.example) and the update feed (api.mapservice.example/app/).
// Start: dotnet Servers.dll --cert CERT.pem --key KEY.pem [--port 443] [--version N --versionName S --notes S --apk FILE]
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
var cfg = builder.Configuration;
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, int.Parse(cfg["port"] ?? "443"), o =>
{
    if (cfg["cert"] is { } cert) o.UseHttps(X509Certificate2.CreateFromPemFile(cert, cfg["key"]));
}));
var app = builder.Build();

var codeTtl = TimeSpan.FromSeconds(int.Parse(cfg["codeTtl"] ?? "600"));
var tokenTtl = TimeSpan.FromSeconds(int.Parse(cfg["tokenTtl"] ?? "86400"));
var codes = new ConcurrentDictionary<string, DeviceCode>();          // by device code
var tokens = new ConcurrentDictionary<string, DateTime>();           // issued token → expiry
var accepted = new ConcurrentQueue<string>();

static string Random(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes));

// ── sign-in service ──
app.MapPost("/auth/device/code", () =>
{
    var c = new DeviceCode(Random(16), Random(4)[..8], DateTime.UtcNow + codeTtl);
    codes[c.Device] = c;
    return Results.Json(new { device_code = c.Device, user_code = c.User, expires_in = (int)codeTtl.TotalSeconds, interval = 2 });
});

app.MapPost("/auth/device/token", async (HttpRequest req) =>
{
    var body = await JsonSerializer.DeserializeAsync<Dictionary<string, string>>(req.Body);
    if (body == null || !body.TryGetValue("device_code", out var dc) || !codes.TryGetValue(dc, out var c))
        return Results.Json(new { error = "invalid_grant" }, statusCode: 400);
    if (c.ExpiresAt < DateTime.UtcNow) { codes.TryRemove(dc, out _); return Results.Json(new { error = "expired_token" }, statusCode: 400); }
    if (!c.Approved) return Results.Json(new { error = "authorization_pending" }, statusCode: 400);
    codes.TryRemove(dc, out _);
    var token = Random(24);
    tokens[token] = DateTime.UtcNow + tokenTtl;
    return Results.Json(new { access_token = token, expires_in = (int)tokenTtl.TotalSeconds, dev = c.Dev });
});

// The approval page a person opens in the browser: approves the user code; ?dev=1 grants the developer right.
app.MapGet("/{lang}/device", (string lang, string? code, string? dev) =>
{
    var c = codes.Values.FirstOrDefault(x => x.User == code && x.ExpiresAt > DateTime.UtcNow);
    if (c == null) return Results.Content("unknown or expired code\n", statusCode: 404);
    c.Approved = true;
    c.Dev = dev == "1";
    return Results.Content($"approved {code}{(c.Dev ? " (developer)" : "")}\n");
});

app.MapGet("/{lang}/support/", (string lang) => Results.Content($"support ({lang})\n"));

// ── update feed ──
app.MapGet("/app/latest.json", (HttpRequest req) => Results.Json(new
{
    versionCode = long.Parse(cfg["version"] ?? "0"),
    versionName = cfg["versionName"] ?? "",
    notes = cfg["notes"] ?? "",
    apkUrl = cfg["apk"] is { } apk ? $"https://{req.Host}/app/{Path.GetFileName(apk)}" : "",
}));
app.MapGet("/app/{name}", (string name) => cfg["apk"] is { } apk && Path.GetFileName(apk) == name && File.Exists(apk)
    ? Results.File(Path.GetFullPath(apk), "application/vnd.android.package-archive") : Results.NotFound());

// ── stats API: every upload needs a token the sign-in service issued and that is still valid ──
app.MapPost("/api/{**path}", async (HttpRequest req, string path) =>
{
    var auth = req.Headers.Authorization.ToString();
    var token = auth.StartsWith("Bearer ") ? auth[7..] : "";
    if (!tokens.TryGetValue(token, out var exp) || exp < DateTime.UtcNow) return Results.StatusCode(403);
    using var reader = new StreamReader(req.Body);
    var body = await reader.ReadToEndAsync();
    accepted.Enqueue(path);
    Console.WriteLine($"stats: /api/{path} {body}");
    return Results.Json(new { ok = true, received = accepted.Count });
});

app.Run();

sealed class DeviceCode(string device, string user, DateTime expiresAt)
{
    public string Device { get; } = device;
    public string User { get; } = user;
    public DateTime ExpiresAt { get; } = expiresAt;
    public volatile bool Approved;
    public bool Dev;
}
