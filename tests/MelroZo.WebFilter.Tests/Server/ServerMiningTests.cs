using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using MelroZo.WebFilter.Contracts;

namespace MelroZo.WebFilter.Tests.Server;

public class ServerMiningTests : IClassFixture<ServerFactory>
{
    private readonly ServerFactory _f;
    private readonly HttpClient _c;

    public ServerMiningTests(ServerFactory f)
    {
        _f = f;
        _c = f.CreateClient();
    }

    private Task<MiningDeskDto?> DeskAsync() => _c.GetFromJsonAsync<MiningDeskDto>("/api/v1/mining/desk");

    private static async Task<string?> ErrorOf(HttpResponseMessage resp) =>
        resp.IsSuccessStatusCode ? null : (await resp.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString();

    [Fact]
    public async Task Coins_AddUpdateDelete()
    {
        var coin = new MiningCoinRequest { Name = "Pearl", Wallet = "w1", Pool = "prl-eu.kryptex.network:7048", Algorithm = "pearlhash" };
        Assert.Null(await ErrorOf(await _c.PostAsJsonAsync("/api/v1/mining/coins", coin)));
        Assert.NotNull(await ErrorOf(await _c.PostAsJsonAsync("/api/v1/mining/coins", coin)));
        Assert.NotNull(await ErrorOf(await _c.PostAsJsonAsync("/api/v1/mining/coins", new MiningCoinRequest { Name = "X", Algorithm = "pearl" })));
        var id = (await DeskAsync())!.Coins.Single(c => c.Name == "Pearl").Id;

        coin.Wallet = "w2";
        Assert.Null(await ErrorOf(await _c.PostAsJsonAsync($"/api/v1/mining/coins/{id}", coin)));
        Assert.Equal("w2", (await DeskAsync())!.Coins.Single(c => c.Id == id).Wallet);

        Assert.Null(await ErrorOf(await _c.DeleteAsync($"/api/v1/mining/coins/{id}")));
        Assert.DoesNotContain((await DeskAsync())!.Coins, c => c.Id == id);
        Assert.NotNull(await ErrorOf(await _c.DeleteAsync($"/api/v1/mining/coins/{id}")));
        Assert.NotNull(await ErrorOf(await _c.PostAsJsonAsync($"/api/v1/mining/coins/{id}", coin)));
    }

    [Fact]
    public async Task Assign_Order_Report_WrongTokenRefused()
    {
        var pc = await _f.RegisterAsync(_c, "60-20-30-40-50-60", "guid-mine");
        await _c.PostAsJsonAsync("/api/v1/mining/coins", new MiningCoinRequest { Name = "Kaspa", Wallet = "kw", Pool = "pool:1", Algorithm = "kheavyhash" });
        var coinId = (await DeskAsync())!.Coins.Single(c => c.Name == "Kaspa").Id;
        var orderUrl = $"/api/v1/mining/order?computerId={pc.ComputerId}&token={pc.AgentToken}";

        var assign = new MiningAssignRequest { ComputerIds = [pc.ComputerId], State = "run", CoinId = coinId, MinerId = "bzminer", FanMode = "manual", FanPercent = 70, PowerWatts = 120, ExtraArgs = "--x 1" };
        Assert.Null(await ErrorOf(await _c.PostAsJsonAsync("/api/v1/mining/assign", assign)));
        Assert.False((await _c.GetFromJsonAsync<MiningOrderDto>(orderUrl))!.Run);
        await _c.PostAsJsonAsync("/api/v1/mining/enabled", new MiningEnabledRequest { Enabled = true });
        var order = await _c.GetFromJsonAsync<MiningOrderDto>(orderUrl);
        Assert.True(order!.Ok && order.Run);
        Assert.Equal(("Kaspa", "kw", "pool:1", "bzminer.exe", "manual", 70, 120, "--x 1", "MASAguidmine"),
            (order.Coin, order.Wallet, order.Pool, order.Exe, order.FanMode, order.FanPercent, order.PowerWatts, order.ExtraArgs, order.Worker));
        Assert.False((await _c.GetFromJsonAsync<MiningOrderDto>($"/api/v1/mining/order?computerId={pc.ComputerId}&token=wrong"))!.Ok);

        // Partial update: only the fields sent change; ResetOc clears the OC values.
        Assert.Null(await ErrorOf(await _c.PostAsJsonAsync("/api/v1/mining/assign", new MiningAssignRequest { ComputerIds = [pc.ComputerId], ResetOc = true })));
        order = await _c.GetFromJsonAsync<MiningOrderDto>(orderUrl);
        Assert.Equal((0, "", 70, "bzminer.exe"), (order!.PowerWatts, order.ExtraArgs, order.FanPercent, order.Exe));

        await _c.PostAsJsonAsync("/api/v1/heartbeat", new HeartbeatRequest { ComputerId = pc.ComputerId, AgentToken = pc.AgentToken });
        var report = new MiningReportDto { ComputerId = pc.ComputerId, AgentToken = pc.AgentToken, Running = true, HashrateMhs = 42.5, Note = "Kazıyor" };
        Assert.Equal(HttpStatusCode.OK, (await _c.PostAsJsonAsync("/api/v1/mining/report", report)).StatusCode);
        var row = (await DeskAsync())!.Pcs.Single(p => p.ComputerId == pc.ComputerId);
        Assert.Equal((true, 42.5, "Kazıyor", "Kaspa", 0), (row.Running, row.HashrateMhs, row.Note, row.Coin, row.TodayStops));

        report.Running = false;
        report.Error = "Sürücü çöktü";
        Assert.Equal(HttpStatusCode.OK, (await _c.PostAsJsonAsync("/api/v1/mining/report", report)).StatusCode);
        var desk = await DeskAsync();
        Assert.Equal((1, 1), (desk!.Pcs.Single(p => p.ComputerId == pc.ComputerId).TodayStops, desk.Pcs.Single(p => p.ComputerId == pc.ComputerId).TotalStops));
        Assert.Contains(desk.Errors!, e => e.Message == "Sürücü çöktü" && e.Name == "MASA-guid-mine");
        await _c.DeleteAsync("/api/v1/mining/errors");
        Assert.Empty((await DeskAsync())!.Errors!);

        // A PC past the online window shows as switched off, not with its last report.
        using (var conn = _f.Db.Open())
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = $"UPDATE computers SET last_seen='2000-01-01T00:00:00.0000000Z' WHERE id={pc.ComputerId}";
            cmd.ExecuteNonQuery();
        }
        var off = (await DeskAsync())!.Pcs.Single(p => p.ComputerId == pc.ComputerId);
        Assert.Equal((false, false, "Bilgisayar kapalı"), (off.Online, off.Running, off.Note));

        report.AgentToken = "wrong";
        Assert.Equal(HttpStatusCode.Unauthorized, (await _c.PostAsJsonAsync("/api/v1/mining/report", report)).StatusCode);
    }

    [Theory]
    [InlineData("{\"computerIds\":[]}")]
    [InlineData("{\"computerIds\":[1],\"minerId\":\"nope\"}")]
    [InlineData("{\"computerIds\":[1],\"extraArgs\":\"--a; rm -rf\"}")]
    [InlineData("{\"computerIds\":[1],\"coinId\":99999}")]
    [InlineData("{\"computerIds\":[1],\"state\":\"go\"}")]
    [InlineData("{\"computerIds\":[1],\"fanPercent\":150}")]
    public async Task Assign_RefusesBadInput(string body)
    {
        var resp = await _c.PostAsync("/api/v1/mining/assign", new StringContent(body, System.Text.Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.BadRequest, resp.StatusCode);
        Assert.False(string.IsNullOrEmpty(await ErrorOf(resp)));
    }

    [Fact]
    public async Task CafeMode_AndTimers_ReachDeskAndOrder()
    {
        Assert.Null(await ErrorOf(await _c.PostAsJsonAsync("/api/v1/mining/cafe-mode", new MiningCafeModeRequest { Mode = "pan" })));
        var desk = await DeskAsync();
        Assert.Equal((true, false), (desk!.PanCafe, desk.EveryCafe));
        Assert.Null(await ErrorOf(await _c.PostAsJsonAsync("/api/v1/mining/cafe-mode", new MiningCafeModeRequest { Mode = "every" })));
        desk = await DeskAsync();
        Assert.Equal((false, true), (desk!.PanCafe, desk.EveryCafe));
        Assert.NotNull(await ErrorOf(await _c.PostAsJsonAsync("/api/v1/mining/cafe-mode", new MiningCafeModeRequest { Mode = "hepsi" })));

        Assert.NotNull(await ErrorOf(await _c.PostAsJsonAsync("/api/v1/mining/mouse-hold", new MiningMouseHoldRequest { Seconds = 0 })));
        Assert.NotNull(await ErrorOf(await _c.PostAsJsonAsync("/api/v1/mining/recheck", new MiningRecheckRequest { Seconds = 1 })));
        Assert.Null(await ErrorOf(await _c.PostAsJsonAsync("/api/v1/mining/mouse-hold", new MiningMouseHoldRequest { Seconds = 12 })));
        Assert.Null(await ErrorOf(await _c.PostAsJsonAsync("/api/v1/mining/lock-monitor-off", new MiningEnabledRequest { Enabled = true })));
        var pc = await _f.RegisterAsync(_c, "70-20-30-40-50-60", "guid-cafe");
        var order = await _c.GetFromJsonAsync<MiningOrderDto>($"/api/v1/mining/order?computerId={pc.ComputerId}&token={pc.AgentToken}");
        Assert.Equal((12, true, true, false), (order!.MouseHoldSeconds, order.LockMonitorOff, order.EveryCafe, order.Run));
    }

    [Fact]
    public async Task MinerLibrary_WithoutInternet_AnswersWithAnError_ArchiveServedOnceThere()
    {
        var sw = Stopwatch.StartNew();
        Assert.False((await _c.GetAsync("/api/v1/mining/miners/updates")).IsSuccessStatusCode);
        Assert.Contains("indirilemedi", await ErrorOf(await _c.PostAsync("/api/v1/mining/miners/krig/update", null)));
        Assert.NotNull(await ErrorOf(await _c.PostAsync("/api/v1/mining/miners/nope/update", null)));
        Assert.True(sw.Elapsed < TimeSpan.FromSeconds(60));

        Assert.Equal(HttpStatusCode.NotFound, (await _c.GetAsync("/api/v1/mining/miners/krig/archive")).StatusCode);
        File.WriteAllText(Path.Combine(_f.DataDir, "miners", "krig.zip"), "zip");
        Assert.Equal("zip", await _c.GetStringAsync("/api/v1/mining/miners/krig/archive"));
    }

    [Fact]
    public async Task OcList_UnknownPcIsNotFound_KnownPcWithoutInternetGetsAMessage()
    {
        Assert.Equal(HttpStatusCode.NotFound, (await _c.GetAsync("/api/v1/mining/oc?computerId=987654")).StatusCode);
        var pc = await _f.RegisterAsync(_c, "80-20-30-40-50-60", "guid-oc");
        var list = await _c.GetFromJsonAsync<MiningOcListDto>($"/api/v1/mining/oc?computerId={pc.ComputerId}");
        Assert.Empty(list!.Profiles);
        Assert.False(string.IsNullOrEmpty(list.Message));
    }
}
