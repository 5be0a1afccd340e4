using System.Globalization;
using System.IO;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Text.Json;
using MelroZo.WebFilter.Contracts;

namespace MelroZo.WebFilter.Admin;

public sealed class ServerApiClient
{
    private readonly HttpClient _http;

    public ServerApiClient(string baseUrl)
    {
        _http = new HttpClient
        {
            BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(40)
        };
    }

    public string BaseAddress => _http.BaseAddress?.ToString() ?? "";

    public async Task<OyunMenuLinkStatus> GetOyunMenuLinkStatusAsync()
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(4));
        var resp = await _http.GetAsync("api/v1/oyunmenu/link-status", cts.Token);
        var body = await resp.Content.ReadAsStringAsync(cts.Token);
        if (!resp.IsSuccessStatusCode)
            return new OyunMenuLinkStatus { Connected = false, Message = $"HTTP {(int)resp.StatusCode}" };
        try
        {
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            var p = doc.RootElement;
            return new OyunMenuLinkStatus
            {
                Connected = p.TryGetProperty("connected", out var c) && c.ValueKind == JsonValueKind.True,
                Message = p.TryGetProperty("message", out var m) ? m.GetString() ?? "" : "",
                Host = p.TryGetProperty("host", out var h) ? h.GetString() : null,
                RemoteIp = p.TryGetProperty("remoteIp", out var ip) ? ip.GetString() : null
            };
        }
        catch
        {
            return new OyunMenuLinkStatus { Connected = false, Message = "Durum okunamadı" };
        }
    }

    public sealed class OyunMenuLinkStatus
    {
        public bool Connected { get; set; }
        public string Message { get; set; } = "";
        public string? Host { get; set; }
        public string? RemoteIp { get; set; }
    }

    public async Task<bool> PingAsync()
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            var resp = await _http.GetAsync("api/v1/health", cts.Token);
            return resp.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    public async Task<string?> GetServerVersionAsync()
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            var resp = await _http.GetAsync("api/v1/health", cts.Token);
            if (!resp.IsSuccessStatusCode) return null;
            await using var stream = await resp.Content.ReadAsStreamAsync(cts.Token);
            using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: cts.Token);
            return doc.RootElement.TryGetProperty("version", out var ver) ? ver.GetString() : null;
        }
        catch
        {
            return null;
        }
    }

    public async Task<List<ComputerDto>> GetComputersAsync()
        => await _http.GetFromJsonAsync<List<ComputerDto>>("api/v1/computers", JsonOpts) ?? [];

    public sealed class UpdateComputerResult
    {
        public bool Ok { get; set; }
        public bool OyunMenuNotified { get; set; }
        public string? OyunMenuMessage { get; set; }
    }

    public async Task<UpdateComputerResult> UpdateComputerAsync(long id, UpdateComputerRequest req)
    {
        var resp = await _http.PutAsJsonAsync($"api/v1/computers/{id}", req);
        var body = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(body) ? $"HTTP {(int)resp.StatusCode}" : body);
        try
        {
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            var p = doc.RootElement;
            return new UpdateComputerResult
            {
                Ok = true,
                OyunMenuNotified = p.TryGetProperty("oyunMenuNotified", out var n) && n.ValueKind == JsonValueKind.True,
                OyunMenuMessage = p.TryGetProperty("oyunMenuMessage", out var m) ? m.GetString() : null
            };
        }
        catch { return new UpdateComputerResult { Ok = true }; }
    }

    public sealed class OyunMenuComputersResult
    {
        public bool Ok { get; set; }
        public bool Connected { get; set; }
        public string Message { get; set; } = "";
        public List<OyunMenuComputerRow> Computers { get; } = new();
    }

    public sealed class OyunMenuComputerRow
    {
        public long ComputerId { get; set; }
        public string DisplayName { get; set; } = "";
        public string Hostname { get; set; } = "";
        public bool Online { get; set; }
        public int AgeGroupBlockMin { get; set; }
    }

    internal static long ReadLong(JsonElement p, string n)
    {
        if (!p.TryGetProperty(n, out var e) || e.ValueKind != JsonValueKind.Number)
            return 0;
        return e.TryGetInt64(out var v) ? v : 0;
    }

    internal static int ReadInt(JsonElement p, string n)
    {
        if (!p.TryGetProperty(n, out var e) || e.ValueKind != JsonValueKind.Number)
            return 0;
        return e.TryGetInt32(out var v) ? v : 0;
    }

    internal static string ReadString(JsonElement p, string n)
    {
        if (!p.TryGetProperty(n, out var e) || e.ValueKind != JsonValueKind.String)
            return "";
        return e.GetString() ?? "";
    }

    public async Task<OyunMenuComputersResult> GetOyunMenuComputersAsync()
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(6));
        var resp = await _http.GetAsync("api/v1/oyunmenu/computers", cts.Token);
        var raw = await resp.Content.ReadAsStringAsync(cts.Token);
        var result = new OyunMenuComputersResult();
        try
        {
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(raw) ? "{}" : raw);
            var p = doc.RootElement;
            result.Ok = p.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True;
            result.Connected = p.TryGetProperty("connected", out var cEl) && cEl.ValueKind == JsonValueKind.True;
            result.Message = p.TryGetProperty("message", out var msgEl) ? msgEl.GetString() ?? "" : "";

            if (p.TryGetProperty("computers", out var comp) && comp.ValueKind == JsonValueKind.Array)
            {
                foreach (var row in comp.EnumerateArray())
                {
                    result.Computers.Add(new OyunMenuComputerRow
                    {
                        ComputerId = ReadLong(row, "computerId"),
                        DisplayName = ReadString(row, "displayName"),
                        Hostname = ReadString(row, "hostname"),
                        Online = row.TryGetProperty("online", out var o) && o.ValueKind == JsonValueKind.True,
                        AgeGroupBlockMin = ReadInt(row, "ageGroupBlockMin")
                    });
                }
            }
        }
        catch
        {
            result.Ok = false;
            result.Message = "OyunMenu listesi okunamadı";
        }

        return result;
    }

    public async Task DeleteComputerAsync(long id)
    {
        var resp = await _http.DeleteAsync($"api/v1/computers/{id}");
        if (resp.IsSuccessStatusCode)
            return;
        var body = await resp.Content.ReadAsStringAsync();
        throw new InvalidOperationException(string.IsNullOrWhiteSpace(body) ? $"HTTP {(int)resp.StatusCode}" : body);
    }

    public Task StartRemoteAsync(long computerId) => PostRemoteAsync($"api/v1/computers/{computerId}/remote/start");

    public Task StopRemoteAsync(long computerId) => PostRemoteAsync($"api/v1/computers/{computerId}/remote/stop");

    public async Task<RemoteSessionStatusDto> GetRemoteStatusAsync(long computerId)
        => await _http.GetFromJsonAsync<RemoteSessionStatusDto>($"api/v1/computers/{computerId}/remote/status", JsonOpts)
           ?? new RemoteSessionStatusDto { ComputerId = computerId };

    private async Task PostRemoteAsync(string url)
    {
        var resp = await _http.PostAsync(url, null);
        if (resp.IsSuccessStatusCode)
            return;
        var body = await resp.Content.ReadAsStringAsync();
        throw new InvalidOperationException(string.IsNullOrWhiteSpace(body) ? $"HTTP {(int)resp.StatusCode}" : body);
    }

    public Task<string?> MonitorOffAsync(IReadOnlyList<long> computerIds)
        => PostMiningAsync("api/v1/computers/monitor-off", new MiningAssignRequest { ComputerIds = computerIds.ToList() });

    public Task<string?> MonitorOnAsync(IReadOnlyList<long> computerIds)
        => PostMiningAsync("api/v1/computers/monitor-on", new MiningAssignRequest { ComputerIds = computerIds.ToList() });

    public async Task UninstallComputerAsync(long id, string password)
    {
        var resp = await _http.PostAsJsonAsync($"api/v1/computers/{id}/uninstall",
            new UninstallComputerRequest { Password = password });
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync();
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(body)
                ? $"HTTP {(int)resp.StatusCode}" : body);
        }
    }

    public async Task<List<SiteDto>> GetSitesAsync(bool allowed)
        => await _http.GetFromJsonAsync<List<SiteDto>>(allowed ? "api/v1/sites/allowed" : "api/v1/sites/blocked", JsonOpts) ?? [];

    public async Task AddSiteAsync(bool allowed, string domain)
        => (await _http.PostAsJsonAsync(allowed ? "api/v1/sites/allowed" : "api/v1/sites/blocked",
            new AddSiteRequest { Domain = domain })).EnsureSuccessStatusCode();

    public async Task DeleteSiteAsync(bool allowed, long id)
        => (await _http.DeleteAsync(allowed ? $"api/v1/sites/allowed/{id}" : $"api/v1/sites/blocked/{id}")).EnsureSuccessStatusCode();

    public async Task<List<KeywordAdminDto>> GetKeywordsAsync()
        => await _http.GetFromJsonAsync<List<KeywordAdminDto>>("api/v1/keywords", JsonOpts) ?? [];

    public async Task AddKeywordAsync(string keyword, int weight)
        => (await _http.PostAsJsonAsync("api/v1/keywords", new AddKeywordRequest { Keyword = keyword, Weight = weight })).EnsureSuccessStatusCode();

    public async Task DeleteKeywordAsync(long id) => (await _http.DeleteAsync($"api/v1/keywords/{id}")).EnsureSuccessStatusCode();

    public async Task<List<KeywordAdminDto>> GetTitleKeywordsAsync()
        => await _http.GetFromJsonAsync<List<KeywordAdminDto>>("api/v1/title-keywords", JsonOpts) ?? [];

    public async Task AddTitleKeywordAsync(string keyword, int weight)
        => (await _http.PostAsJsonAsync("api/v1/title-keywords", new AddKeywordRequest { Keyword = keyword, Weight = weight })).EnsureSuccessStatusCode();

    public async Task DeleteTitleKeywordAsync(long id) => (await _http.DeleteAsync($"api/v1/title-keywords/{id}")).EnsureSuccessStatusCode();

    public async Task<SettingsDto> GetSettingsAsync()
        => await _http.GetFromJsonAsync<SettingsDto>("api/v1/settings", JsonOpts) ?? new SettingsDto();

    public async Task SaveSettingsAsync(SettingsDto s)
    {
        var resp = await _http.PutAsJsonAsync("api/v1/settings", s);
        resp.EnsureSuccessStatusCode();
    }

    public async Task RefreshBlocklistAsync()
    {
        using var http = new HttpClient
        {
            BaseAddress = _http.BaseAddress,
            Timeout = TimeSpan.FromMinutes(12)
        };
        var resp = await http.PostAsync("api/v1/blocklists/social/refresh", null);
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync();
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("error", out var err))
                {
                    var msg = err.GetString();
                    if (!string.IsNullOrWhiteSpace(msg)) throw new InvalidOperationException(msg);
                }
            }
            catch (InvalidOperationException) { throw; }
            catch { }
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(body) ? $"HTTP {(int)resp.StatusCode}" : body);
        }
    }

    public async Task<string?> ExportLogsAsync()
    {
        var resp = await _http.PostAsync("api/v1/logs/export", null);
        var body = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode)
        {
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("error", out var err))
                    throw new InvalidOperationException(err.GetString() ?? body);
            }
            catch (InvalidOperationException) { throw; }
            catch { }
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(body) ? $"HTTP {(int)resp.StatusCode}" : body);
        }

        using var okDoc = JsonDocument.Parse(body);
        return okDoc.RootElement.TryGetProperty("path", out var path) ? path.GetString() : null;
    }

    public async Task<UsageSummaryDto> GetUsageAsync(int days = 1)
        => await _http.GetFromJsonAsync<UsageSummaryDto>($"api/v1/usage?days={days}", JsonOpts) ?? new UsageSummaryDto();

    public async Task<TemperatureSummaryDto> GetTemperatureSummaryAsync(int days = 1)
    {
        var data = await _http.GetFromJsonAsync<TemperatureSummaryDto>($"api/v1/temperatures/summary?days={days}", JsonOpts);
        return data ?? new TemperatureSummaryDto { Days = days };
    }

    public async Task<LicenseStatusDto> GetLicenseAsync()
        => await _http.GetFromJsonAsync<LicenseStatusDto>("api/v1/license", JsonOpts) ?? new LicenseStatusDto();

    public async Task<LicenseStatusDto> SaveLicenseAsync(LicenseCredentialsDto creds)
    {
        var resp = await _http.PutAsJsonAsync("api/v1/license", creds);
        var body = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(body)
                ? $"HTTP {(int)resp.StatusCode}" : body);
        return JsonSerializer.Deserialize<LicenseStatusDto>(body, JsonOpts) ?? new LicenseStatusDto();
    }

    public async Task<LicenseStatusDto> ClearManualLicenseAsync()
    {
        var resp = await _http.DeleteAsync("api/v1/license");
        var body = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(body)
                ? $"HTTP {(int)resp.StatusCode}" : body);
        return JsonSerializer.Deserialize<LicenseStatusDto>(body, JsonOpts) ?? new LicenseStatusDto();
    }

    public async Task<LicenseStatusDto> CheckLicenseAsync()
    {
        var resp = await _http.PostAsync("api/v1/license/check", null);
        var body = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(body)
                ? $"HTTP {(int)resp.StatusCode}" : body);
        return JsonSerializer.Deserialize<LicenseStatusDto>(body, JsonOpts) ?? new LicenseStatusDto();
    }

    public async Task UninstallServerAsync(string password)
    {
        var resp = await _http.PostAsJsonAsync("api/v1/server/uninstall", new UninstallServerRequest { Password = password });
        var body = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode)
        {
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("error", out var err))
                    throw new InvalidOperationException(err.GetString() ?? body);
            }
            catch (InvalidOperationException) { throw; }
            catch { }
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(body) ? $"HTTP {(int)resp.StatusCode}" : body);
        }
    }

    public async Task<List<IpLogViewDto>> GetLogsAsync(long? computerId = null, DateTime? fromLocal = null, DateTime? toLocal = null, int limit = 500)
    {
        var url = $"api/v1/logs?limit={limit}";
        if (computerId is > 0)
            url += $"&computerId={computerId}";
        if (fromLocal is { } f)
            url += "&from=" + Uri.EscapeDataString(f.ToString("yyyy-MM-dd"));
        if (toLocal is { } t)
            url += "&to=" + Uri.EscapeDataString(t.ToString("yyyy-MM-dd"));
        return await _http.GetFromJsonAsync<List<IpLogViewDto>>(url, JsonOpts) ?? [];
    }

    public async Task ClearLogsAsync()
    {
        var resp = await _http.PostAsync("api/v1/logs/clear", null);
        resp.EnsureSuccessStatusCode();
    }

    public async Task<ServerConfigDto> GetServerConfigAsync()
        => await _http.GetFromJsonAsync<ServerConfigDto>("api/v1/server/config", JsonOpts) ?? new ServerConfigDto();

    public async Task SaveServerConfigAsync(ServerConfigDto cfg)
    {
        var resp = await _http.PutAsJsonAsync("api/v1/server/config", cfg);
        resp.EnsureSuccessStatusCode();
    }

    public async Task SetPasswordAsync(string current, string newPassword)
    {
        var resp = await _http.PostAsJsonAsync("api/v1/server/set-password",
            new SetPasswordRequest { CurrentPassword = current, NewPassword = newPassword });
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException(await resp.Content.ReadAsStringAsync());
    }

    public static string DiscoverAdminConfigPath()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "MelroZoWebFiltre", "Admin");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, "admin.json");
    }

    public static string LoadOrCreateConnection()
    {
        var path = DiscoverAdminConfigPath();
        if (File.Exists(path))
        {
            var doc = JsonDocument.Parse(File.ReadAllText(path));
            return doc.RootElement.GetProperty("serverUrl").GetString() ?? "http://127.0.0.1:33333";
        }

        var defaultUrl = "http://127.0.0.1:33333";
        SaveConnection(defaultUrl);
        return defaultUrl;
    }

    public static void SaveConnection(string url)
    {
        File.WriteAllText(DiscoverAdminConfigPath(), JsonSerializer.Serialize(new { serverUrl = url },
            new JsonSerializerOptions { WriteIndented = true }));
    }

    public static string? TryGetLanIp()
    {
        string? fallback = null;
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                continue;
            foreach (var addr in ni.GetIPProperties().UnicastAddresses)
            {
                if (addr.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                    continue;
                var ip = addr.Address.ToString();
                if (ip.StartsWith("169.254.", StringComparison.Ordinal))
                    continue;
                if (ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet
                    || ni.Description.Contains("Ethernet", StringComparison.OrdinalIgnoreCase)
                    || ni.Name.Contains("Ethernet", StringComparison.OrdinalIgnoreCase))
                    return ip;
                fallback ??= ip;
            }
        }

        return fallback;
    }
    
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    public async Task<MiningDeskDto?> GetMiningDeskAsync()
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            return await _http.GetFromJsonAsync<MiningDeskDto>("api/v1/mining/desk", JsonOpts, cts.Token);
        }
        catch { return null; }
    }

    public Task<string?> AddMiningCoinAsync(string name, string wallet, string pool, string? algorithm)
        => PostMiningAsync("api/v1/mining/coins", new MiningCoinRequest
        {
            Name = name, Wallet = wallet, Pool = pool, Algorithm = algorithm
        });

    public Task<string?> UpdateMiningCoinAsync(long id, string name, string wallet, string pool, string? algorithm)
        => PostMiningAsync($"api/v1/mining/coins/{id}", new MiningCoinRequest
        {
            Name = name, Wallet = wallet, Pool = pool, Algorithm = algorithm
        });

    public async Task<string?> DeleteMiningCoinAsync(long id)
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            var resp = await _http.DeleteAsync($"api/v1/mining/coins/{id}", cts.Token);
            return await ReadMiningError(resp, cts.Token);
        }
        catch { return "Silinemedi"; }
    }

    public async Task<string?> ClearMiningErrorsAsync()
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            var resp = await _http.DeleteAsync("api/v1/mining/errors", cts.Token);
            return await ReadMiningError(resp, cts.Token);
        }
        catch { return "Temizlenemedi"; }
    }

    public Task<string?> AssignMiningAsync(MiningAssignRequest req)
        => PostMiningAsync("api/v1/mining/assign", req);

    public async Task<MiningOcListDto?> GetMiningOcAsync(long computerId)
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(25));
            return await _http.GetFromJsonAsync<MiningOcListDto>(
                "api/v1/mining/oc?computerId=" + computerId, JsonOpts, cts.Token);
        }
        catch { return null; }
    }

    public async Task<(string? Error, string? Note)> AssignMiningNoteAsync(MiningAssignRequest req)
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(25));
            var resp = await _http.PostAsJsonAsync("api/v1/mining/assign", req, cts.Token);
            var body = await resp.Content.ReadAsStringAsync(cts.Token);
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            if (!resp.IsSuccessStatusCode)
            {
                var err = doc.RootElement.TryGetProperty("error", out var e) ? e.GetString() : null;
                return (string.IsNullOrWhiteSpace(err) ? "Kaydedilemedi" : err, null);
            }
            var note = doc.RootElement.TryGetProperty("note", out var n) ? n.GetString() : null;
            return (null, string.IsNullOrWhiteSpace(note) ? null : note);
        }
        catch { return ("Kaydedilemedi", null); }
    }

    public Task<string?> SetMiningEnabledAsync(bool enabled)
        => PostMiningAsync("api/v1/mining/enabled", new MiningEnabledRequest { Enabled = enabled });

    public Task<string?> SetMouseHoldAsync(int seconds)
        => PostMiningAsync("api/v1/mining/mouse-hold", new MiningMouseHoldRequest { Seconds = seconds });

    public Task<string?> SetRecheckAsync(int seconds)
        => PostMiningAsync("api/v1/mining/recheck", new MiningRecheckRequest { Seconds = seconds });

    public Task<string?> SetCafeModeAsync(string mode)
        => PostMiningAsync("api/v1/mining/cafe-mode", new MiningCafeModeRequest { Mode = mode });

    public Task<string?> SetLockMonitorOffAsync(bool enabled)
        => PostMiningAsync("api/v1/mining/lock-monitor-off", new MiningEnabledRequest { Enabled = enabled });

    public async Task<List<MinerUpdateDto>?> GetMinerUpdatesAsync()
    {
        using var http = new HttpClient { BaseAddress = _http.BaseAddress, Timeout = TimeSpan.FromSeconds(45) };
        return await http.GetFromJsonAsync<List<MinerUpdateDto>>("api/v1/mining/miners/updates", JsonOpts);
    }

    public async Task<string?> DownloadMinerUpdateAsync(string id)
    {
        using var http = new HttpClient { BaseAddress = _http.BaseAddress, Timeout = TimeSpan.FromMinutes(10) };
        var resp = await http.PostAsync("api/v1/mining/miners/" + id + "/update", null);
        if (resp.IsSuccessStatusCode) return null;
        var body = await resp.Content.ReadAsStringAsync();
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("error", out var e))
                return e.GetString() ?? "İndirme olmadı";
        }
        catch { }
        return string.IsNullOrWhiteSpace(body) ? "İndirme olmadı" : body;
    }

    private async Task<string?> PostMiningAsync(string url, object body)
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            var resp = await _http.PostAsJsonAsync(url, body, cts.Token);
            return await ReadMiningError(resp, cts.Token);
        }
        catch { return "Kaydedilemedi"; }
    }

    private static async Task<string?> ReadMiningError(HttpResponseMessage resp, CancellationToken ct)
    {
        if (resp.IsSuccessStatusCode) return null;
        var body = await resp.Content.ReadAsStringAsync(ct);
        try
        {
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            if (doc.RootElement.TryGetProperty("error", out var e))
                return e.GetString() ?? "Kaydedilemedi";
        }
        catch { }
        return "Kaydedilemedi";
    }
    
    public async Task<double?> GetPoolProfitPerHsDayAsync(string ticker)
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            var url = "api/v1/mining/pool?ticker=" + Uri.EscapeDataString(ticker);
            var resp = await _http.GetAsync(url, cts.Token);
            if (!resp.IsSuccessStatusCode) return null;
            var body = await resp.Content.ReadAsStringAsync(cts.Token);
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.False) return null;
            if (root.TryGetProperty("estimatedProfitDay", out var epd) && epd.TryGetDouble(out var d) && d > 0)
                return d;
            return null;
        }
        catch { return null; }
    }

    public sealed class MiningPoolPage
    {
        public string Hash { get; set; } = "—";
        public string Miners { get; set; } = "—";
        public string Workers { get; set; } = "—";
        public string Pay { get; set; } = "—";
        public string Meta { get; set; } = "";
        public List<MiningPoolRegion> Regions { get; } = new();
        public List<MiningPoolProgram> Programs { get; } = new();
    }

    public sealed class MiningPoolRegion
    {
        public string Geo { get; set; } = "";
        public string Tcp { get; set; } = "";
        public string Ssl { get; set; } = "";
    }

    public sealed class MiningPoolProgram
    {
        public string Name { get; set; } = "";
        public string File { get; set; } = "";
        public string Gpus { get; set; } = "";
        public string How { get; set; } = "";
    }

    public async Task<MiningPoolPage?> GetMiningPoolAsync()
    {
        var page = new MiningPoolPage();
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            var poolResp = await _http.GetAsync("api/v1/mining/pool", cts.Token);
            var minersResp = await _http.GetAsync("api/v1/mining/miners", cts.Token);
            if (!poolResp.IsSuccessStatusCode || !minersResp.IsSuccessStatusCode)
            {
                page.Meta = "Havuz bilgisi bu sunucuda henüz yok.";
                return page;
            }

            using var poolDoc = JsonDocument.Parse(await poolResp.Content.ReadAsStringAsync(cts.Token));
            using var minersDoc = JsonDocument.Parse(await minersResp.Content.ReadAsStringAsync(cts.Token));
            FillPoolPage(page, poolDoc.RootElement, minersDoc.RootElement);
            return page;
        }
        catch
        {
            page.Meta = "Havuz bilgisi alınamadı.";
            return page;
        }
    }

    private static void FillPoolPage(MiningPoolPage page, JsonElement pool, JsonElement miners)
    {
        var tr = CultureInfo.GetCultureInfo("tr-TR");
        if (pool.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.False)
        {
            page.Meta = "Havuz şu an yanıt vermiyor.";
            return;
        }

        page.Hash = string.IsNullOrWhiteSpace(Str(pool, "hashrateText")) ? "—" : Str(pool, "hashrateText");
        page.Miners = string.IsNullOrWhiteSpace(Str(pool, "miners")) ? "—" : Str(pool, "miners");
        page.Workers = string.IsNullOrWhiteSpace(Str(pool, "workers")) ? "—" : Str(pool, "workers");
        var minPay = Str(pool, "minPay");
        var ticker = Str(pool, "ticker");
        page.Pay = string.IsNullOrWhiteSpace(minPay) ? "—" : minPay + " " + ticker;
        page.Meta = "Kryptex " + (string.IsNullOrWhiteSpace(Str(pool, "name")) ? "Pearl" : Str(pool, "name")) +
                    ". PPS+ %" + Percent(pool, "feePps", tr) + ", SOLO %" + Percent(pool, "feeSolo", tr) +
                    ". Algoritma " + (string.IsNullOrWhiteSpace(Str(pool, "algo")) ? "PearlHash" : Str(pool, "algo")) + ".";

        if (pool.TryGetProperty("servers", out var servers) && servers.ValueKind == JsonValueKind.Array)
            foreach (var s in servers.EnumerateArray())
                page.Regions.Add(new MiningPoolRegion { Geo = Str(s, "geo"), Tcp = Str(s, "tcp"), Ssl = Str(s, "ssl") });

        if (miners.TryGetProperty("packages", out var packs) && packs.ValueKind == JsonValueKind.Array)
        {
            foreach (var p in packs.EnumerateArray())
            {
                var ready = p.TryGetProperty("ready", out var rd) && rd.ValueKind == JsonValueKind.True;
                page.Programs.Add(new MiningPoolProgram
                {
                    Name = (Str(p, "name") + " " + Str(p, "version")).Trim(),
                    File = ready ? "Hazır" : "İniyor",
                    Gpus = Str(p, "gpus"),
                    How = Str(p, "how") + " " + Str(p, "fee")
                });
            }
        }
    }

    private static string Str(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var v)) return "";
        return v.ToString();
    }

    private static string Percent(JsonElement el, string name, CultureInfo tr)
    {
        if (!el.TryGetProperty(name, out var v) || !v.TryGetDouble(out var d)) return "0";
        return (d * 100).ToString("0.##", tr);
    }
}
