using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using MelroZo.WebFilter.Admin;
using MelroZo.WebFilter.Contracts;
using MelroZo.WebFilter.Core.Data;
using MelroZo.WebFilter.Server.Data;
using MelroZo.WebFilter.Server.Services;
using MelroZo.WebFilter.Core.Blocklists;
using MelroZo.WebFilter.Stubs.Blocklists;
using MelroZo.WebFilter.Stubs.OyunMenu;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging.Abstractions;

namespace MelroZo.WebFilter.Tests.Server;

/// <summary>The real server on a loopback port, the OyunMenu stand-in beside it, and the Admin's ServerApiClient.</summary>
public sealed class AdminServer : IAsyncLifetime
{
    public const string ClientPassword = "masa-1234";
    public ServerFactory Factory { get; } = new();
    public WebApplication OyunMenu { get; } = OyunMenuStub.Build(["--urls", "http://127.0.0.1:" + FreePort()]);
    public ServerApiClient Api { get; private set; } = null!;
    public string BaseUrl { get; private set; } = "";
    public ServerDatabase Db => Factory.Db;

    public async Task InitializeAsync()
    {
        await OyunMenu.StartAsync();
        var port = FreePort();
        Factory.UseKestrel(port);
        Factory.StartServer();
        BaseUrl = "http://127.0.0.1:" + port + "/";
        Api = new ServerApiClient(BaseUrl);
        var s = await Api.GetSettingsAsync();
        s.OyunMenuApiUrl = OyunMenu.Urls.First();
        s.IpLogExportPath = Path.Combine(Factory.DataDir, "IpLogs");
        s.ClientPassword = ClientPassword;
        await Api.SaveSettingsAsync(s);
    }

    public async Task DisposeAsync()
    {
        await OyunMenu.DisposeAsync();
        Factory.Dispose();
    }

    public RegisterResponse Enrol(string guid)
        => Db.Register(new RegisterRequest { MachineGuid = guid, Hostname = "MASA-" + guid, DisplayName = "MASA-" + guid, MacAddress = "aa-bb-cc-00-00-0" + guid[^1] }, "10.0.0.5");

    public long Register(string guid) => Enrol(guid).ComputerId;

    private static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }
}

public sealed class AdminRouteTests(AdminServer server) : IClassFixture<AdminServer>
{
    private ServerApiClient Api => server.Api;
    private ServerDatabase Db => server.Db;

    [Fact]
    public async Task Computers_are_listed_updated_with_oyunmenu_notice_commanded_and_deleted()
    {
        var id = server.Register("pc1");
        Assert.Contains(await Api.GetComputersAsync(), c => c.Id == id && c.Online);

        var r = await Api.UpdateComputerAsync(id, new UpdateComputerRequest { FilterEnabled = false, AgeGroupBlockMin = 12 });
        Assert.True(r.OyunMenuNotified, r.OyunMenuMessage);
        var pc = (await Api.GetComputersAsync()).Single(c => c.Id == id);
        Assert.False(pc.FilterEnabled);
        Assert.Equal(12, pc.AgeGroupBlockMin);
        var recorded = await new HttpClient().GetStringAsync(server.OyunMenu.Urls.First() + "/api/webfilter/computer-age-restriction");
        Assert.Contains($"\"computerId\":{id},", recorded);

        Assert.Null(await Api.MonitorOffAsync([id]));
        Assert.Equal("monitor_off", Db.GetComputer(id)!.PendingCommand);
        Assert.Null(await Api.MonitorOnAsync([id]));
        Assert.Equal("monitor_on", Db.GetComputer(id)!.PendingCommand);
        Assert.NotNull(await Api.MonitorOffAsync([]));

        await Api.DeleteComputerAsync(id);
        Assert.DoesNotContain(await Api.GetComputersAsync(), c => c.Id == id);
    }

    [Fact]
    public async Task Computer_uninstall_needs_the_client_password()
    {
        var id = server.Register("pc2");
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => Api.UninstallComputerAsync(id, "yanlis"));
        Assert.Equal("Client şifresi hatalı.", ex.Message);
        Assert.Null(Db.GetComputer(id)!.PendingCommand);

        await Api.UninstallComputerAsync(id, AdminServer.ClientPassword);
        Assert.Equal("uninstall", Db.GetComputer(id)!.PendingCommand);
    }

    [Fact]
    public async Task Sites_are_normalised_reach_the_policy_and_refuse_duplicates_and_blanks()
    {
        var v0 = Db.GetPolicyVersion();
        await Api.AddSiteAsync(false, "https://www.Kotu-Site.com/yol");
        await Api.AddSiteAsync(true, "izinli.com");
        var site = Assert.Single(await Api.GetSitesAsync(false), s => s.Domain == "kotu-site.com");
        Assert.Contains(await Api.GetSitesAsync(true), s => s.Domain == "izinli.com");
        Assert.Contains("kotu-site.com", Db.GetPolicy().BlockedSites);
        Assert.True(Db.GetPolicyVersion() > v0);

        var dup = await Assert.ThrowsAsync<HttpRequestException>(() => Api.AddSiteAsync(false, "KOTU-SITE.com"));
        var blank = await Assert.ThrowsAsync<HttpRequestException>(() => Api.AddSiteAsync(true, "  "));
        Assert.Equal(HttpStatusCode.BadRequest, dup.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, blank.StatusCode);
        Assert.Single(await Api.GetSitesAsync(false), s => s.Domain == "kotu-site.com");

        await Api.DeleteSiteAsync(false, site.Id);
        Assert.DoesNotContain("kotu-site.com", Db.GetPolicy().BlockedSites);
    }

    [Fact]
    public async Task Keywords_and_title_keywords_are_added_to_the_policy_and_deleted()
    {
        await Api.AddKeywordAsync(" Kumar ", 3);
        await Api.AddTitleKeywordAsync("Casino", 0);
        var kw = Assert.Single(await Api.GetKeywordsAsync(), k => k.Keyword == "kumar");
        var tk = Assert.Single(await Api.GetTitleKeywordsAsync(), k => k.Keyword == "casino");
        Assert.Equal(3, kw.Weight);
        Assert.Equal(1, tk.Weight);
        Assert.Contains(Db.GetPolicy().Keywords, k => k.Keyword == "kumar" && k.Weight == 3);

        var blank = await Assert.ThrowsAsync<HttpRequestException>(() => Api.AddKeywordAsync("   ", 1));
        Assert.Equal(HttpStatusCode.BadRequest, blank.StatusCode);

        await Api.DeleteKeywordAsync(kw.Id);
        await Api.DeleteTitleKeywordAsync(tk.Id);
        Assert.DoesNotContain(await Api.GetKeywordsAsync(), k => k.Keyword == "kumar");
        Assert.DoesNotContain(await Api.GetTitleKeywordsAsync(), k => k.Keyword == "casino");
    }

    [Fact]
    public async Task Settings_save_keeps_bps_hashes_the_client_password_and_bumps_the_policy()
    {
        var v0 = Db.GetPolicyVersion();
        var s = await Api.GetSettingsAsync();
        s.UploadLimitMbps = 8;
        s.DownloadLimitMbps = 16;
        s.Ipv6Disabled = true;
        s.BlockedExtensions = [".exe", ".iso"];
        s.ClientPassword = AdminServer.ClientPassword;
        await Api.SaveSettingsAsync(s);

        var back = await Api.GetSettingsAsync();
        Assert.Equal(1_000_000, back.UploadLimitBps);
        Assert.Equal(2_000_000, back.DownloadLimitBps);
        Assert.Equal(16, back.DownloadLimitMbps, 3);
        Assert.True(back.Ipv6Disabled && back.ClientPasswordSet);
        Assert.Equal([".exe", ".iso"], back.BlockedExtensions);
        Assert.True(Db.VerifyClientPassword(AdminServer.ClientPassword));
        Assert.True(Db.GetPolicyVersion() > v0);
    }

    [Fact]
    public async Task Logs_are_filtered_exported_once_and_cleared()
    {
        var reg = server.Enrol("pc3");
        var id = reg.ComputerId;
        Db.Heartbeat(new HeartbeatRequest { ComputerId = id, AgentToken = reg.AgentToken, ExitIpV6 = "2001:db8::5" }, "10.0.0.5");
        Db.InsertIpLogs(id,
        [
            new IpLogEntry { Timestamp = DateTime.UtcNow, LocalIp = "10.0.0.5", RemoteIp = "1.2.3.4", RemotePort = 443, Protocol = "TCP", Action = "block", Domain = "kotu.com", MatchType = "site" },
            new IpLogEntry { Timestamp = DateTime.UtcNow.AddDays(-3), LocalIp = "10.0.0.5", RemoteIp = "5.6.7.8", RemotePort = 80, Protocol = "TCP", Action = "allow", Domain = "iyi.com", MatchType = "allow" },
        ]);
        var trToday = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, "Europe/Istanbul").Date;

        var today = Assert.Single(await Api.GetLogsAsync(id, trToday, trToday));
        Assert.Equal(("kotu.com", "Engellendi", "Yasaklı site", "MASA-pc3", "2001:db8::5"), (today.Domain, today.ActionTr, today.MatchTypeTr, today.ComputerName, today.ExitIpV6));
        Assert.Equal(2, (await Api.GetLogsAsync(id)).Count);
        Assert.Single(await Api.GetLogsAsync(id, limit: 1));

        var path = await Api.ExportLogsAsync();
        var csv = File.ReadAllLines(path!);
        Assert.Equal(3, csv.Length);
        Assert.Contains(csv, l => l.Contains("iyi.com") && l.Contains("İzin verildi") && l.Contains("2001:db8::5"));
        Assert.True(File.Exists(Path.ChangeExtension(path, ".txt")));
        Assert.Contains("(yeni kayit yok)", await Api.ExportLogsAsync());

        await Api.ClearLogsAsync();
        Assert.Empty(await Api.GetLogsAsync(id));
    }

    [Fact]
    public async Task Usage_and_temperature_summaries_come_from_heartbeats()
    {
        var reg = server.Enrol("pc4");
        var id = reg.ComputerId;
        Db.Heartbeat(new HeartbeatRequest
        {
            ComputerId = id, AgentToken = reg.AgentToken, SessionUploadBytes = 1000, SessionDownloadBytes = 3000,
            Temperatures = new TemperatureSnapshotDto { CpuTemperature = 85, GpuTemperature = 70 },
        }, "10.0.0.5");

        var usage = (await Api.GetUsageAsync(1)).Computers.Single(c => c.ComputerId == id);
        Assert.Equal(4000, usage.TotalBytes);
        var temps = (await Api.GetTemperatureSummaryAsync(1)).Computers.Single(c => c.ComputerId == id);
        Assert.Equal(85, temps.MaxCpu);
        Assert.True(temps.CritMinutes > 0);
    }

    [Fact]
    public async Task Licence_is_refused_by_the_oyunmenu_stand_in()
    {
        var st = await Api.CheckLicenseAsync();
        Assert.False(st.Active);
        Assert.True(st.OyunMenuReachable);
        Assert.Contains("lisans verilmez", st.LastError);
        Assert.False((await Api.GetLicenseAsync()).Active);
        Assert.False((await Api.SaveLicenseAsync(new LicenseCredentialsDto { Username = "kafe", Password = "x" })).PasswordSet);
        Assert.False((await Api.ClearManualLicenseAsync()).Active);
    }

    [Fact]
    public async Task Server_config_admin_password_and_uninstall_check_their_passwords()
    {
        await Api.SaveServerConfigAsync(new ServerConfigDto { ListenIp = "127.0.0.1", ListenPort = 34567 });
        var cfg = await Api.GetServerConfigAsync();
        Assert.Equal(("127.0.0.1", 34567), (cfg.ListenIp, cfg.ListenPort));
        Assert.EndsWith(":34567", cfg.PublicUrlHint);

        await Api.SetPasswordAsync("", "yonetici-1");
        Assert.True((await Api.GetServerConfigAsync()).HasAdminPassword);
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => Api.SetPasswordAsync("yanlis", "yonetici-2"));
        Assert.Equal("Mevcut şifre hatalı.", ex.Message);
        await Api.SetPasswordAsync("yonetici-1", "yonetici-2");
        Assert.True(Db.VerifyAdminPassword("yonetici-2"));

        var un = await Assert.ThrowsAsync<InvalidOperationException>(() => Api.UninstallServerAsync("yanlis"));
        Assert.Equal("Client şifresi hatalı.", un.Message);
    }

    [Fact]
    public async Task Oyunmenu_link_status_and_computers()
    {
        var id = server.Register("pc5");
        var st = await Api.GetOyunMenuLinkStatusAsync();
        Assert.True(st.Connected, st.Message);
        var om = await Api.GetOyunMenuComputersAsync();
        Assert.True(om.Ok && om.Connected);
        Assert.Contains(om.Computers, c => c.ComputerId == id && c.Online && c.DisplayName == "MASA-pc5");
    }

    [Fact]
    public async Task Mining_pool_answers_not_ok_offline_miners_list_the_catalog_and_assign_gives_its_note()
    {
        Assert.Null(await Api.GetPoolProfitPerHsDayAsync("prl"));
        Assert.Equal("Havuz şu an yanıt vermiyor.", (await Api.GetMiningPoolAsync())!.Meta);
        var miners = await new HttpClient().GetFromJsonAsync<MinersBody>(server.BaseUrl + "api/v1/mining/miners");
        Assert.Equal(MelroZo.WebFilter.Server.Services.Mining.PearlMinerCatalog.Packages.Count, miners!.Packages.Count);
        Assert.All(miners.Packages, p => Assert.False(p.Ready));

        var id = server.Register("pc6");
        var (err, note) = await Api.AssignMiningNoteAsync(new MiningAssignRequest { ComputerIds = [id], ResetOc = true });
        Assert.Null(err);
        Assert.StartsWith("Güç, çekirdek", note);
    }

    [Fact]
    public async Task Remote_routes_queue_commands_and_report_status()
    {
        var id = server.Register("pc7");
        await Api.StartRemoteAsync(id);
        Assert.Equal("remote_start", Db.GetComputer(id)!.PendingCommand);
        var st = await Api.GetRemoteStatusAsync(id);
        Assert.True(st.AgentOnline && !st.ViewerConnected && st.ComputerId == id);
        await Api.StopRemoteAsync(id);
        Assert.Equal("remote_stop", Db.GetComputer(id)!.PendingCommand);
        await Assert.ThrowsAsync<InvalidOperationException>(() => Api.StartRemoteAsync(999_999));
    }

    private sealed record MinersBody(List<MinerRow> Packages);
    private sealed record MinerRow(string Name, bool Ready);
}

/// <summary>Separate class (own server) so the slow retries of an unreachable blocklist run beside the others.</summary>
public sealed class BlocklistRefreshTests(AdminServer server) : IClassFixture<AdminServer>
{
    [Fact]
    public async Task Refresh_with_no_reachable_source_reports_the_error()
    {
        var s = await server.Api.GetSettingsAsync();
        s.BlocklistSocialEnabled = true;
        await server.Api.SaveSettingsAsync(s);
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => server.Api.RefreshBlocklistAsync());
        Assert.Contains("indirilemedi", ex.Message);
    }
}

/// <summary>The pack job end to end: the server's own download reaches the sbc.io stand-in as its proxy (the https sources fail first, about 30 s).</summary>
public sealed class BlocklistPackDownloadTests
{
    [Fact]
    public async Task Refresh_with_the_adult_pack_on_publishes_the_served_list()
    {
        var dir = Directory.CreateTempSubdirectory("melrozo-lists-").FullName;
        Directory.CreateDirectory(Path.Combine(dir, "porn-only"));
        var domains = Enumerable.Range(1, 120).Select(i => $"site{i}.example").ToList();
        File.WriteAllLines(Path.Combine(dir, "porn-only", "hosts"), ["# porn-only", "bu satir gecersiz", .. domains.Select(d => "0.0.0.0 " + d)]);
        await using var lists = BlocklistsStub.Build(["--urls", "http://127.0.0.1:0", "--dir", dir]);
        await lists.StartAsync();
        using var f = new ServerFactory { Proxy = lists.Urls.First() };
        var c = f.CreateClient();
        var pc = await f.RegisterAsync(c, "aa-bb-cc-00-00-10", "g10");
        var s = (await c.GetFromJsonAsync<SettingsDto>("/api/v1/settings"))!;
        s.BlocklistSocialEnabled = true;
        (await c.PutAsJsonAsync("/api/v1/settings", s)).EnsureSuccessStatusCode();

        var resp = await c.PostAsync("/api/v1/blocklists/social/refresh", null);
        var body = await resp.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>();

        Assert.True(resp.IsSuccessStatusCode, body.ToString());
        Assert.Equal(120, body.GetProperty("count").GetInt32());
        var policy = await c.GetFromJsonAsync<PolicyDto>($"/api/v1/policy?computerId={pc.ComputerId}&token={pc.AgentToken}");
        Assert.Equal(HostsBlocklistParser.ComputeVersion(domains), policy!.BlocklistSocialVersion);
        Assert.Equal(domains.Order(StringComparer.Ordinal), (await c.GetStringAsync("/api/v1/blocklists/social")).Split('\n', StringSplitOptions.RemoveEmptyEntries));
    }

    [Fact]
    public async Task A_source_timing_out_is_retried_and_the_fallback_url_is_used()
    {
        var db = new ServerDatabase(Path.Combine(Directory.CreateTempSubdirectory("melrozo-pack-").FullName, "server.db"));
        var s = db.GetSettings();
        s.BlocklistSocialEnabled = true;
        db.SaveSettings(s);
        var hosts = string.Join("\n", Enumerable.Range(1, 120).Select(i => $"0.0.0.0 site{i}.example"));
        var calls = 0;
        using var http = new HttpClient(new StubHandler(async (req, ct) =>
        {
            if (Interlocked.Increment(ref calls) == 1) await Task.Delay(Timeout.Infinite, ct);
            return req.RequestUri!.Host == "sbc.io"
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(hosts) }
                : new HttpResponseMessage(HttpStatusCode.NotFound);
        })) { Timeout = TimeSpan.FromMilliseconds(300) };
        var packs = new BlocklistPackService(db, new OneClientFactory(http), NullLogger<BlocklistPackService>.Instance);

        Assert.True(await packs.DownloadAndPublishAsync(CancellationToken.None));
        Assert.Equal(120, db.GetSettings().BlocklistSocialCount);
        Directory.Delete(db.DataDir, true);
    }

    private sealed class StubHandler(Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> send) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) => send(request, ct);
    }

    private sealed class OneClientFactory(HttpClient client) : IHttpClientFactory
    {
        public HttpClient CreateClient(string name) => client;
    }
}

public sealed class IpLogExportWorkerTests
{
    [Fact]
    public async Task Daily_run_exports_new_rows_then_purges_past_retention()
    {
        var dir = Directory.CreateTempSubdirectory("melrozo-iplog-").FullName;
        var db = new ServerDatabase(Path.Combine(dir, "server.db"));
        db.InsertIpLogs(1,
        [
            new IpLogEntry { Timestamp = DateTime.UtcNow, LocalIp = "10.0.0.5", RemoteIp = "1.2.3.4", Protocol = "TCP", Action = "block", Domain = "yeni.com" },
            new IpLogEntry { Timestamp = DateTime.UtcNow.AddDays(-40), LocalIp = "10.0.0.5", RemoteIp = "1.2.3.4", Protocol = "TCP", Action = "block", Domain = "eski.com" },
        ]);
        var s = db.GetSettings();
        (s.IpLogExportHour, s.IpLogExportMinute, s.LogRetentionDays, s.IpLogExportPath) = (0, 0, 30, Path.Combine(dir, "IpLogs"));
        db.SaveSettings(s);

        using var worker = new IpLogExportWorker(db, NullLogger<IpLogExportWorker>.Instance);
        await worker.StartAsync(CancellationToken.None);
        for (var i = 0; i < 100 && db.GetLogs(null, null, null, 10).Count > 1; i++)
            await Task.Delay(100);
        await worker.StopAsync(CancellationToken.None);

        var csv = File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(dir, "IpLogs"), "*.csv")));
        Assert.Contains("yeni.com", csv);
        Assert.Contains("eski.com", csv);
        Assert.Equal("yeni.com", Assert.Single(db.GetLogs(null, null, null, 10)).Domain);
        Directory.Delete(dir, true);
    }
}
