using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using MelroZo.WebFilter.Contracts;
using MelroZo.WebFilter.Core.Data;
using MelroZo.WebFilter.Server.Data;
using MelroZo.WebFilter.Server.Services;
using Microsoft.Extensions.DependencyInjection;

namespace MelroZo.WebFilter.Tests.Server;

public class ServerAgentTests : IClassFixture<ServerFactory>
{
    private readonly ServerFactory _f;
    private readonly HttpClient _c;

    public ServerAgentTests(ServerFactory f)
    {
        _f = f;
        _c = f.CreateClient();
    }

    [Fact]
    public async Task Health_AnswersStatusAndVersion()
    {
        var json = await _c.GetFromJsonAsync<JsonElement>("/api/v1/health");
        Assert.Equal("ok", json.GetProperty("status").GetString());
        Assert.False(string.IsNullOrEmpty(json.GetProperty("version").GetString()));
    }

    [Fact]
    public async Task Register_SameMacGivesSameComputer_OtherMacANewOne()
    {
        var a = await _f.RegisterAsync(_c, "10-20-30-40-50-60", "guid-a");
        var again = await _f.RegisterAsync(_c, "10:20:30:40:50:60", "guid-a-reinstalled");
        var other = await _f.RegisterAsync(_c, "10:20:30:40:50:61", "guid-b");
        Assert.Equal(a.ComputerId, again.ComputerId);
        Assert.Equal(a.AgentToken, again.AgentToken);
        Assert.NotEqual(a.ComputerId, other.ComputerId);
        Assert.Equal("10:20:30:40:50:60", _f.Db.GetComputer(a.ComputerId)!.MacAddress);
    }

    [Fact]
    public async Task Register_again_without_a_name_keeps_the_name_the_admin_gave()
    {
        var pc = await _f.RegisterAsync(_c, "60-20-30-40-50-60", "guid-name");
        _f.Db.UpdateComputer(pc.ComputerId, new UpdateComputerRequest { DisplayName = "Kasa yanı" });
        var again = await _f.RegisterAsync(_c, "60-20-30-40-50-60", "guid-name");
        Assert.Equal(("Kasa yanı", "Kasa yanı"), (again.DisplayName, _f.Db.GetComputer(pc.ComputerId)!.DisplayName));
    }

    [Fact]
    public void Passwords_are_stored_salted_and_stretched_and_old_hashes_still_verify()
    {
        var db = new ServerDatabase(Path.Combine(Directory.CreateTempSubdirectory("melrozo-pw-").FullName, "server.db"));
        string Read(string table, string key)
        {
            using var conn = db.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = $"SELECT value FROM {table} WHERE key=$k";
            cmd.Parameters.AddWithValue("$k", key);
            return (string)cmd.ExecuteScalar()!;
        }
        void Write(string table, string key, string value)
        {
            using var conn = db.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = $"UPDATE {table} SET value=$v WHERE key=$k";
            cmd.Parameters.AddWithValue("$k", key);
            cmd.Parameters.AddWithValue("$v", value);
            cmd.ExecuteNonQuery();
        }
        static string Sha256(string text) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text)));

        db.SetAdminPassword("yonetici-1");
        var salt = Read("server_config", "admin_password_salt");
        Assert.NotEqual(Sha256(salt + ":yonetici-1"), Read("server_config", "admin_password_hash"), StringComparer.OrdinalIgnoreCase);
        Assert.True(db.VerifyAdminPassword("yonetici-1") && !db.VerifyAdminPassword("yonetici-2"));
        Write("server_config", "admin_password_hash", Sha256(salt + ":eski-sifre"));
        Assert.True(db.VerifyAdminPassword("eski-sifre"));
        Assert.NotEqual(Sha256(Read("server_config", "admin_password_salt") + ":eski-sifre"), Read("server_config", "admin_password_hash"), StringComparer.OrdinalIgnoreCase);
        Assert.True(db.VerifyAdminPassword("eski-sifre") && !db.VerifyAdminPassword("yonetici-1"));

        var s = db.GetSettings();
        s.ClientPassword = "masa-1234";
        db.SaveSettings(s);
        var first = Read("settings", "client_password_hash");
        db.SaveSettings(s);
        Assert.NotEqual(first, Read("settings", "client_password_hash"));
        Assert.NotEqual(Sha256("masa-1234"), first, StringComparer.OrdinalIgnoreCase);
        Assert.True(db.VerifyClientPassword("masa-1234") && !db.VerifyClientPassword("masa-12345"));
        Write("settings", "client_password_hash", Sha256("eski-masa"));
        Assert.True(db.VerifyClientPassword("eski-masa"));
        Assert.NotEqual(Sha256("eski-masa"), Read("settings", "client_password_hash"), StringComparer.OrdinalIgnoreCase);
        Assert.True(db.VerifyClientPassword("eski-masa") && !db.VerifyClientPassword("masa-1234"));
        Directory.Delete(db.DataDir, true);
    }

    [Fact]
    public async Task Heartbeat_RecordsData_HandsBackQueuedCommand_AckClearsIt()
    {
        var pc = await _f.RegisterAsync(_c, "20-20-30-40-50-60", "guid-hb");
        var hb = new HeartbeatRequest
        {
            ComputerId = pc.ComputerId, AgentToken = pc.AgentToken, FilterRunning = true, AgentVersion = "2.1",
            Hardware = new HardwareInfoDto { GpuModel = "NVIDIA GeForce RTX 3060", CpuName = " " },
        };
        _f.Db.QueueMonitorOff([pc.ComputerId]);
        var first = await (await _c.PostAsJsonAsync("/api/v1/heartbeat", hb)).Content.ReadFromJsonAsync<HeartbeatResponse>();
        Assert.True(first!.Ok);
        Assert.Equal("monitor_off", first.PendingCommand);
        Assert.Equal(_f.Db.GetPolicyVersion(), first.PolicyVersion);
        var dto = _f.Db.GetComputer(pc.ComputerId)!;
        Assert.True(dto.Online && dto.FilterRunning);
        Assert.Equal("NVIDIA GeForce RTX 3060", dto.GpuModel);
        Assert.Null(dto.CpuName);
        Assert.Equal("2.1", dto.AgentVersion);

        Assert.Equal(HttpStatusCode.Unauthorized, (await _c.PostAsync($"/api/v1/heartbeat/ack?computerId={pc.ComputerId}&token=wrong", null)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await _c.PostAsync($"/api/v1/heartbeat/ack?computerId={pc.ComputerId}&token={pc.AgentToken}", null)).StatusCode);
        var second = await (await _c.PostAsJsonAsync("/api/v1/heartbeat", hb)).Content.ReadFromJsonAsync<HeartbeatResponse>();
        Assert.Null(second!.PendingCommand);

        hb.AgentToken = "wrong";
        Assert.Equal(HttpStatusCode.Unauthorized, (await _c.PostAsJsonAsync("/api/v1/heartbeat", hb)).StatusCode);
    }

    [Fact]
    public async Task Policy_FollowsDatabaseAndVersion_BlocklistPackIsServed()
    {
        var pc = await _f.RegisterAsync(_c, "30-20-30-40-50-60", "guid-pol");
        var url = $"/api/v1/policy?computerId={pc.ComputerId}&token={pc.AgentToken}";
        var before = await _c.GetFromJsonAsync<PolicyDto>(url);
        Assert.Contains("porn", before!.Keywords.Select(k => k.Keyword));
        Assert.Equal([".exe", ".msi", ".zip", ".rar", ".7z"], before.BlockedExtensions);

        var packs = _f.Services.GetRequiredService<BlocklistPackService>();
        File.WriteAllText(packs.DomainsPath, "bad.example\n");
        _f.Db.SetBlocklistSocialMeta("v-test", 1, DateTime.UtcNow);
        var after = await _c.GetFromJsonAsync<PolicyDto>(url);
        Assert.True(after!.Version > before.Version);
        Assert.Equal("v-test", after.BlocklistSocialVersion);
        var meta = await _c.GetFromJsonAsync<JsonElement>("/api/v1/blocklists/social/version");
        Assert.Equal("v-test", meta.GetProperty("version").GetString());
        Assert.True(BlocklistPackService.IsDue(DateTime.UtcNow.AddHours(-7).ToString("o")) && !BlocklistPackService.IsDue(meta.GetProperty("updatedUtc").GetString()));
        Assert.Equal("bad.example\n", await _c.GetStringAsync("/api/v1/blocklists/social"));

        Assert.Equal(HttpStatusCode.Unauthorized, (await _c.GetAsync($"/api/v1/policy?computerId={pc.ComputerId}&token=wrong")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await _c.GetAsync($"/api/v1/policy?computerId={pc.ComputerId}")).StatusCode);
    }

    [Fact]
    public async Task UploadedLogs_AreStoredForTheComputer_WrongTokenStoresNothing()
    {
        var pc = await _f.RegisterAsync(_c, "40-20-30-40-50-60", "guid-log");
        var entries = new List<IpLogEntry>
        {
            new() { Timestamp = DateTime.UtcNow, LocalIp = "10.0.0.2", LocalPort = 5000, RemoteIp = "1.2.3.4", RemotePort = 443, Protocol = "TCP", Action = "block", Domain = "bad.example" },
            new() { Timestamp = DateTime.UtcNow, LocalIp = "10.0.0.2", LocalPort = 5001, RemoteIp = "5.6.7.8", RemotePort = 443, Protocol = "TCP", Action = "allow" },
        };
        Assert.Equal(HttpStatusCode.Unauthorized, (await _c.PostAsJsonAsync($"/api/v1/logs/upload?computerId={pc.ComputerId}&token=wrong", entries)).StatusCode);
        var ok = await _c.PostAsJsonAsync($"/api/v1/logs/upload?computerId={pc.ComputerId}&token={pc.AgentToken}", entries);
        Assert.Equal(HttpStatusCode.OK, ok.StatusCode);

        using var conn = _f.Db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT action, domain, remote_ip FROM iplog WHERE computer_id=$id ORDER BY id";
        cmd.Parameters.AddWithValue("$id", pc.ComputerId);
        using var r = cmd.ExecuteReader();
        var rows = new List<string>();
        while (r.Read()) rows.Add($"{r.GetString(0)} {(r.IsDBNull(1) ? "-" : r.GetString(1))} {r.GetString(2)}");
        Assert.Equal(["block bad.example 1.2.3.4", "allow - 5.6.7.8"], rows);
    }

    [Fact]
    public async Task AgeRestrictions_ListOnlyRestrictedComputers()
    {
        var pc = await _f.RegisterAsync(_c, "50-20-30-40-50-60", "guid-age");
        _f.Db.UpdateComputer(pc.ComputerId, new UpdateComputerRequest { AgeGroupBlockMin = 15 });
        var list = await _c.GetFromJsonAsync<List<ComputerAgeRestrictionDto>>("/api/v1/oyunmenu/age-restrictions?host=oyunmenu-pc");
        var row = Assert.Single(list!);
        Assert.Equal((pc.ComputerId, 15), (row.ComputerId, row.AgeGroupBlockMin!.Value));
        Assert.Equal("oyunmenu-pc", OyunMenuLinkState.GetStatus().Host);
    }

    [Fact]
    public void ListenAddress_ComesFromServerJson_AndAdminSaveWritesItBack()
    {
        using var f = new ServerFactory();
        var json = Path.Combine(f.DataDir, "server.json");
        File.WriteAllText(json, """{"listenIp":"127.0.0.1","listenPort":33444,"hashrateApiKey":"k1"}""");
        var cfg = f.Db.GetServerConfig();
        Assert.Equal(("127.0.0.1", 33444), (cfg.ListenIp, cfg.ListenPort));

        f.Db.SaveServerConfig("0.0.0.0", 33555);
        var saved = JsonNode.Parse(File.ReadAllText(json))!;
        Assert.Equal((33555, "k1"), ((int)saved["listenPort"]!, (string)saved["hashrateApiKey"]!));
        Assert.Equal(33555, f.Db.GetServerConfig().ListenPort);
    }
}
