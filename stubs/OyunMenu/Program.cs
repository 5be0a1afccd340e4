// Stand-in for the café's OyunMenu program (a host program, not rebuilt here). It answers what the
// filter server asks of it at oyunmenu_api_url (default http://127.0.0.1:8980):
//   GET  /api/shell/health                           – OyunMenuAgeNotifier.ProbeAsync
//   POST /api/webfilter/computer-age-restriction     – OyunMenuAgeNotifier.NotifyAsync; recorded, GET shows them
//   GET  /api/shell/cloud/bootstrap, /api/shell/license – LicenseService; the licence is always refused.
// Start: dotnet run --project stubs/OyunMenu [--urls http://127.0.0.1:8980]
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace MelroZo.WebFilter.Stubs.OyunMenu;

public static class OyunMenuStub
{
    public static async Task Main(string[] args) => await Build(args).RunAsync();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            builder.WebHost.UseUrls("http://127.0.0.1:8980");
        var app = builder.Build();

        // Son bildirilen yaş kısıtı, bilgisayar kimliğine göre.
        var restrictions = new ConcurrentDictionary<long, JsonObject>();
        var refusal = new { isAuthenticated = false, isDeviceValid = false, isSubscriptionActive = false, remainingDays = 0,
            message = "OyunMenu yerine geçen sahte sunucu: lisans verilmez." };

        app.MapGet("/api/shell/health", () => Results.Ok(new { ok = true, app = "OyunMenu (stand-in)" }));
        app.MapPost("/api/webfilter/computer-age-restriction", (JsonObject body) =>
        {
            var id = (long?)body["computerId"] ?? 0;
            body["receivedUtc"] = DateTime.UtcNow.ToString("o");
            restrictions[id] = body;
            app.Logger.LogInformation("Yaş kısıtı alındı: {Body}", body.ToJsonString());
            return Results.Ok(new { ok = true });
        });
        app.MapGet("/api/webfilter/computer-age-restriction", () => Results.Ok(restrictions.Values.ToList()));
        app.MapGet("/api/shell/cloud/bootstrap", () => Results.Ok(new { license = refusal }));
        app.MapGet("/api/shell/license", () => Results.Ok(refusal));
        return app;
    }
}
