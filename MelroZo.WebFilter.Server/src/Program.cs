using MelroZo.WebFilter.Contracts;
using MelroZo.WebFilter.Core.Data;
using MelroZo.WebFilter.Server;
using MelroZo.WebFilter.Server.Data;
using MelroZo.WebFilter.Server.Services;
using MelroZo.WebFilter.Server.Services.Mining;

var builder = WebApplication.CreateBuilder(args);

// Veri klasörü: Setup'ın kurduğu %ProgramData%\MelroZoWebFiltre\Server; DataDir / MELROZO_DATA_DIR başka yere yönlendirir.
var dataDir = builder.Configuration["DataDir"] ?? builder.Configuration["MELROZO_DATA_DIR"]
    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MelroZoWebFiltre", "Server");
var db = new ServerDatabase(Path.Combine(dataDir, "server.db"));
var listen = db.GetServerConfig();

builder.Services.AddWindowsService(o => o.ServiceName = ServerSelfUninstall.ServerService);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
builder.WebHost.UseUrls($"http://{listen.ListenIp}:{listen.ListenPort}");
builder.Services.AddSingleton(db);
builder.Services.AddHttpClient("blocklist", c => c.Timeout = TimeSpan.FromMinutes(2));
builder.Services.AddHttpClient("license", c => c.Timeout = TimeSpan.FromSeconds(20));
builder.Services.AddHttpClient("hashrate", c => c.Timeout = TimeSpan.FromSeconds(30));
builder.Services.AddHttpClient("miners", c =>
{
    c.Timeout = TimeSpan.FromMinutes(10);
    c.DefaultRequestHeaders.UserAgent.ParseAdd("MelroZoWebFiltre-Server");
});
builder.Services.AddSingleton<LicenseService>();
builder.Services.AddHostedService<LicenseCheckWorker>();
builder.Services.AddSingleton<BlocklistPackService>();
builder.Services.AddHostedService<BlocklistUpdateWorker>();
builder.Services.AddSingleton(sp => new HashrateOcService(sp.GetRequiredService<IHttpClientFactory>(), db.DataDir, db.ServerJsonPath));
builder.Services.AddSingleton<MinerLibraryService>();
builder.Services.AddHostedService<IpLogExportWorker>();

var app = builder.Build();

app.MapGet("/api/v1/health", () => Results.Ok(new { status = "ok", version = typeof(Program).Assembly.GetName().Version?.ToString(3) }));

// ----- İstemci (masa) tarafı -----
app.MapPost("/api/v1/register", (RegisterRequest req, HttpContext ctx) =>
    Results.Ok(db.Register(req, RemoteIp(ctx))));
app.MapPost("/api/v1/heartbeat", (HeartbeatRequest req, HttpContext ctx) =>
{
    var resp = db.Heartbeat(req, RemoteIp(ctx));
    return resp.Ok ? Results.Ok(resp) : Results.Unauthorized();
});
app.MapPost("/api/v1/heartbeat/ack", (long computerId, string token) =>
{
    if (!db.ValidateAgent(computerId, token)) return Results.Unauthorized();
    db.ClearPendingCommand(computerId);
    return Results.Ok(new { ok = true });
});
app.MapGet("/api/v1/policy", (long computerId, string token) =>
    db.ValidateAgent(computerId, token) ? Results.Ok(db.GetPolicy()) : Results.Unauthorized());
app.MapPost("/api/v1/logs/upload", (long computerId, string token, List<IpLogEntry> entries) =>
{
    if (!db.ValidateAgent(computerId, token)) return Results.Unauthorized();
    db.InsertIpLogs(computerId, entries);
    return Results.Ok(new { ok = true, count = entries.Count });
});
app.MapGet("/api/v1/blocklists/social/version", () =>
{
    var s = db.GetSettings();
    return Results.Ok(new { version = s.BlocklistSocialVersion, count = s.BlocklistSocialCount, updatedUtc = s.BlocklistSocialUpdatedUtc });
});
app.MapGet("/api/v1/blocklists/social", (BlocklistPackService packs) =>
    packs.HasPackFile ? Results.File(packs.DomainsPath, "text/plain", "porn.domains") : Results.NotFound(new { error = "Liste henüz indirilmedi" }));
app.MapGet("/api/v1/oyunmenu/age-restrictions", (string? host, HttpContext ctx) =>
{
    OyunMenuLinkState.RecordPing(host, RemoteIp(ctx));
    return Results.Ok(db.GetAgeRestrictions());
});
app.MapGet("/api/v1/mining/miners/{id}/archive", (string id, MinerLibraryService library) =>
    library.ArchivePath(id) is { } path ? Results.File(path, "application/zip", Path.GetFileName(path)) : Results.NotFound(new { error = "Arşiv sunucuda yok" }));

MiningEndpoints.Map(app, db);
AdminEndpoints.Map(app, db);

app.Run();

static string RemoteIp(HttpContext ctx) =>
    ctx.Connection.RemoteIpAddress is { } a ? (a.IsIPv4MappedToIPv6 ? a.MapToIPv4() : a).ToString() : "";

public partial class Program { }
