using System.Globalization;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using MelroZo.WebFilter.Contracts;
using MelroZo.WebFilter.Server.Data;
using MelroZo.WebFilter.Server.Services;
using MelroZo.WebFilter.Server.Services.Mining;

namespace MelroZo.WebFilter.Server;

/// <summary>Admin panelinin (ServerApiClient) çağırdığı yollar.</summary>
public static class AdminEndpoints
{
    public static void Map(WebApplication app, ServerDatabase db)
    {
        // ----- Bilgisayarlar -----
        app.MapGet("/api/v1/computers", () => Results.Ok(db.GetComputers()));
        app.MapPut("/api/v1/computers/{id:long}", async (long id, UpdateComputerRequest req) =>
        {
            if (db.GetComputer(id) is null)
                return Results.Text("PC bulunamadı.", statusCode: 404);
            db.UpdateComputer(id, req);
            if (!req.AgeGroupBlockMin.HasValue)
                return Results.Ok(new { ok = true, oyunMenuNotified = false, oyunMenuMessage = (string?)null });
            var (notified, detail) = await OyunMenuAgeNotifier.NotifyAsync(db, id);
            return Results.Ok(new { ok = true, oyunMenuNotified = notified, oyunMenuMessage = detail });
        });
        app.MapDelete("/api/v1/computers/{id:long}", (long id) =>
        {
            db.DeleteComputer(id);
            return Results.Ok(new { ok = true });
        });
        app.MapPost("/api/v1/computers/monitor-off", (MiningAssignRequest req) => MonitorCommand(req, db.QueueMonitorOff));
        app.MapPost("/api/v1/computers/monitor-on", (MiningAssignRequest req) => MonitorCommand(req, db.QueueMonitorOn));
        app.MapPost("/api/v1/computers/{id:long}/uninstall", (long id, UninstallComputerRequest req) =>
        {
            if (!db.VerifyClientPassword(req.Password ?? ""))
                return Results.Text(db.HasClientPassword() ? "Client şifresi hatalı." : "Önce Genel Ayarlar'dan client şifresi belirleyin.", statusCode: 403);
            return db.QueueUninstall(id) ? Results.Ok(new { ok = true }) : Results.Text("PC bulunamadı.", statusCode: 404);
        });

        // ----- Uzak bağlantı (RemoteWindow) -----
        app.MapPost("/api/v1/computers/{id:long}/remote/start", (long id) => db.QueueRemoteStart(id)
            ? Results.Ok(new { ok = true })
            : Results.Text("Uzak bağlantı başlatılamadı: PC yok veya bekleyen başka bir komut var.", statusCode: 409));
        app.MapPost("/api/v1/computers/{id:long}/remote/stop", (long id) => db.QueueRemoteStop(id)
            ? Results.Ok(new { ok = true })
            : Results.Text("Uzak bağlantı durdurulamadı: PC yok veya bekleyen başka bir komut var.", statusCode: 409));
        app.MapGet("/api/v1/computers/{id:long}/remote/status", (long id) =>
        {
            var pc = db.GetComputer(id);
            if (pc is null)
                return Results.NotFound(new { ok = false, error = "PC bulunamadı." });
            return Results.Ok(new RemoteSessionStatusDto
            {
                ComputerId = id,
                AgentOnline = pc.Online,
                ViewerConnected = false,
                Message = pc.Online ? "Masa çevrimiçi; görüntü bağlantısı henüz kurulmadı." : "Masa çevrimdışı.",
            });
        });

        // ----- Siteler ve kelimeler -----
        foreach (var allowed in new[] { true, false })
        {
            var path = allowed ? "/api/v1/sites/allowed" : "/api/v1/sites/blocked";
            app.MapGet(path, () => Results.Ok(db.GetSites(allowed)));
            app.MapPost(path, (AddSiteRequest req) => OkOrError(db.AddSite(allowed, req.Domain)));
            app.MapDelete(path + "/{id:long}", (long id) => { db.DeleteSite(allowed, id); return Results.Ok(new { ok = true }); });
        }
        foreach (var title in new[] { false, true })
        {
            var path = title ? "/api/v1/title-keywords" : "/api/v1/keywords";
            app.MapGet(path, () => Results.Ok(db.GetKeywords(title)));
            app.MapPost(path, (AddKeywordRequest req) => OkOrError(db.AddKeyword(title, req.Keyword, req.Weight)));
            app.MapDelete(path + "/{id:long}", (long id) => { db.DeleteKeyword(title, id); return Results.Ok(new { ok = true }); });
        }

        // ----- Ayarlar ve engel listesi -----
        app.MapGet("/api/v1/settings", () => Results.Ok(db.GetSettings()));
        app.MapPut("/api/v1/settings", (SettingsDto s) =>
        {
            db.SaveSettings(s);
            return Results.Ok(db.GetSettings());
        });
        app.MapPost("/api/v1/blocklists/social/refresh", async (BlocklistPackService packs, CancellationToken ct) =>
        {
            var started = DateTime.UtcNow;
            await packs.UpdateIfDueAsync(ct, force: true);
            // Başarıda SetBlocklistSocialMeta zamanı yazar; LastError'ı arkadaki BlocklistUpdateWorker sıfırlayabilir.
            var s = db.GetSettings();
            if (!DateTime.TryParse(s.BlocklistSocialUpdatedUtc, null, DateTimeStyles.RoundtripKind, out var updated) || updated.ToUniversalTime() < started)
                return Results.Json(new { ok = false, error = packs.LastError ?? "Engel listesi indirilemedi. Biraz sonra tekrar deneyin." }, statusCode: 502);
            return Results.Ok(new { ok = true, version = s.BlocklistSocialVersion, count = s.BlocklistSocialCount });
        });

        // ----- IP kayıtları -----
        app.MapGet("/api/v1/logs", (int? limit, long? computerId, string? from, string? to) =>
            Results.Ok(db.GetLogs(computerId, from, to, limit ?? 500)));
        app.MapPost("/api/v1/logs/clear", () => { db.ClearLogs(); return Results.Ok(new { ok = true }); });
        app.MapPost("/api/v1/logs/export", () =>
        {
            try
            {
                return Results.Ok(new { ok = true, path = db.ExportIpLogs() });
            }
            catch (Exception ex)
            {
                return Results.Json(new { ok = false, error = "Dışa aktarılamadı: " + ex.Message }, statusCode: 500);
            }
        });

        // ----- Kullanım ve sıcaklık -----
        app.MapGet("/api/v1/usage", (int? days) => Results.Ok(db.GetUsageSummary(days ?? 1)));
        app.MapGet("/api/v1/temperatures/summary", (int? days) => Results.Ok(db.GetTemperatureSummary(days ?? 1)));

        // ----- Lisans -----
        app.MapGet("/api/v1/license", (LicenseService license) => Results.Ok(license.GetStatus()));
        app.MapPost("/api/v1/license/check", async (LicenseService license, CancellationToken ct) =>
        {
            await license.CheckAsync(force: true, ct);
            return Results.Ok(license.GetStatus());
        });
        app.MapPut("/api/v1/license", async (LicenseCredentialsDto creds, LicenseService license, CancellationToken ct) =>
            Results.Ok(await license.SaveAndCheckAsync(creds, ct)));
        app.MapDelete("/api/v1/license", async (LicenseService license, CancellationToken ct) =>
            Results.Ok(await license.ClearManualAsync(ct)));

        // ----- Sunucu -----
        app.MapGet("/api/v1/server/config", () => Results.Ok(db.GetServerConfig()));
        app.MapPut("/api/v1/server/config", (ServerConfigDto cfg) =>
        {
            if (cfg.ListenPort is < 1 or > 65535)
                return Results.BadRequest(new { ok = false, error = "Port 1-65535 arasında olmalı." });
            db.SaveServerConfig(string.IsNullOrWhiteSpace(cfg.ListenIp) ? "0.0.0.0" : cfg.ListenIp.Trim(), cfg.ListenPort);
            return Results.Ok(db.GetServerConfig());
        });
        app.MapPost("/api/v1/server/set-password", (SetPasswordRequest req) =>
        {
            if (db.HasAdminPassword() && !db.VerifyAdminPassword(req.CurrentPassword ?? ""))
                return Results.Text("Mevcut şifre hatalı.", statusCode: 403);
            if (string.IsNullOrWhiteSpace(req.NewPassword))
                return Results.Text("Yeni şifre boş olamaz.", statusCode: 400);
            db.SetAdminPassword(req.NewPassword);
            return Results.Ok(new { ok = true });
        });
        app.MapPost("/api/v1/server/uninstall", (UninstallServerRequest req) =>
        {
            if (!db.VerifyClientPassword(req.Password ?? ""))
                return Results.Json(new { ok = false, error = "Client şifresi hatalı." }, statusCode: 403);
            try
            {
                ServerSelfUninstall.Schedule(db.GetServerConfig().ListenPort);
                return Results.Ok(new { ok = true });
            }
            catch (Exception ex)
            {
                return Results.Json(new { ok = false, error = "Kaldırma başlatılamadı: " + ex.Message }, statusCode: 500);
            }
        });

        // ----- OyunMenu -----
        app.MapGet("/api/v1/oyunmenu/link-status", async () =>
        {
            var (ok, detail) = await OyunMenuAgeNotifier.ProbeAsync(db);
            var st = OyunMenuLinkState.GetStatus(ok, ok ? null : detail);
            st.OyunMenuApiUrl = db.GetSettings().OyunMenuApiUrl ?? "";
            return Results.Ok(st);
        });
        app.MapGet("/api/v1/oyunmenu/computers", async () =>
        {
            var (ok, detail) = await OyunMenuAgeNotifier.ProbeAsync(db);
            return Results.Ok(new
            {
                ok = true,
                connected = ok,
                message = detail,
                computers = db.GetComputers().Select(c => new
                {
                    computerId = c.Id,
                    displayName = c.DisplayName,
                    hostname = c.Hostname,
                    online = c.Online,
                    ageGroupBlockMin = c.AgeGroupBlockMin ?? 0,
                }),
            });
        });

        // ----- Kazım: havuz ve program paketleri -----
        app.MapGet("/api/v1/mining/pool", (string? ticker, IHttpClientFactory http, CancellationToken ct) => PoolAsync(ticker, http, ct));
        app.MapGet("/api/v1/mining/miners", (MinerLibraryService library) => Results.Ok(new
        {
            packages = PearlMinerCatalog.Packages.Select(p => new
            {
                name = p.Name,
                version = p.Version,
                ready = library.IsReady(p.Id),
                gpus = p.Gpus,
                how = p.How,
                fee = p.Fee,
            }),
        }));
    }

    private static IResult OkOrError(string? error) =>
        error == null ? Results.Ok(new { ok = true }) : Results.BadRequest(new { ok = false, error });

    private static IResult MonitorCommand(MiningAssignRequest req, Func<IEnumerable<long>, int> queue)
    {
        if (req.ComputerIds is not { Count: > 0 })
            return Results.BadRequest(new { ok = false, error = "Masa seçilmedi." });
        var count = queue(req.ComputerIds);
        return count > 0
            ? Results.Ok(new { ok = true, count })
            : Results.BadRequest(new { ok = false, error = "Komut sıraya alınamadı (PC yok veya kaldırma bekliyor)." });
    }

    /// <summary>
    /// Kryptex havuzunun herkese açık istatistikleri (pool.kryptex.com/{ticker}/api/v1/pool/stats).
    /// Ulaşılamazsa ok=false döner; Admin bunu "Havuz şu an yanıt vermiyor" diye gösterir.
    /// </summary>
    private static async Task<IResult> PoolAsync(string? ticker, IHttpClientFactory httpFactory, CancellationToken ct)
    {
        var t = string.IsNullOrWhiteSpace(ticker) ? "prl" : ticker.Trim().ToLowerInvariant();
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(8));
            var raw = await httpFactory.CreateClient().GetStringAsync(
                "https://pool.kryptex.com/" + Uri.EscapeDataString(t) + "/api/v1/pool/stats", cts.Token);
            using var doc = JsonDocument.Parse(raw);
            var p = doc.RootElement;
            var servers = p.TryGetProperty("servers", out var sv) && sv.ValueKind == JsonValueKind.Array
                ? sv.EnumerateArray().Select(s => new { geo = Text(s, "region", "geo"), tcp = Text(s, "tcp", "host"), ssl = Text(s, "ssl") }).ToList()
                : [];
            return Results.Ok(new
            {
                ok = true,
                ticker = t.ToUpperInvariant(),
                name = Text(p, "name", "coin"),
                algo = Text(p, "algorithm", "algo"),
                hashrateText = Text(p, "hashrate_text", "hashrate"),
                miners = Text(p, "miners"),
                workers = Text(p, "workers"),
                minPay = Text(p, "min_payout", "minPay"),
                feePps = Number(p, "fee_pps", "feePps"),
                feeSolo = Number(p, "fee_solo", "feeSolo"),
                estimatedProfitDay = Number(p, "reward_per_hash_day", "estimated_profit_day", "estimatedProfitDay"),
                servers,
            });
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or JsonException)
        {
            return Results.Ok(new { ok = false, ticker = t.ToUpperInvariant(), error = "Havuz bilgisi alınamadı: " + ex.Message });
        }
    }

    private static string Text(JsonElement el, params string[] names)
    {
        foreach (var n in names)
            if (el.TryGetProperty(n, out var v) && v.ValueKind is not (JsonValueKind.Null or JsonValueKind.Object or JsonValueKind.Array))
                return v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.GetRawText();
        return "";
    }

    private static double Number(JsonElement el, params string[] names)
    {
        foreach (var n in names)
            if (el.TryGetProperty(n, out var v) && (v.ValueKind == JsonValueKind.Number
                    ? v.TryGetDouble(out var d)
                    : double.TryParse(v.ValueKind == JsonValueKind.String ? v.GetString() : null, NumberStyles.Float, CultureInfo.InvariantCulture, out d)))
                return d;
        return 0;
    }
}
