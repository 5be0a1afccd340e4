/*
 * Reads and writes the SQLite-backed records of managed computers, the policy handed to agents,
 * and the server settings, each public method opening its own connection through Open.
 * GetComputers is the single reader for computer rows, and GetComputer and GetAgeRestrictions
 * filter its in-memory result, so its removed-row filter and its online test apply to both.
 * GetPolicy and GetSettings share GetSettingsInternal, which turns key/value rows from the
 * settings table into typed values with per-key defaults. Deleting a computer only flags it as
 * removed; PurgeComputer is the one path that drops the row.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using MelroZo.WebFilter.Contracts;

namespace MelroZo.WebFilter.Server.Data;

public sealed partial class ServerDatabase
{
    // ----- Computers -----

    public List<ComputerDto> GetComputers()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Column positions in this SELECT are the ordinals read below, so inserting or reordering
        // a column means shifting every later index. COALESCE makes the bandwidth, link-speed and
        // packet-engine columns non-null, which lets those reads skip the IsDBNull check.
        cmd.CommandText = """
SELECT id, display_name, hostname, ip_address, mac_address, exit_ip, machine_guid, last_seen,
       filter_enabled, filter_running, filter_healthy, filter_status,
       notes, os_version, agent_version, applied_policy_version, pending_command,
       COALESCE(upload_bps,0), COALESCE(download_bps,0),
       hw_cpu, hw_motherboard, hw_os, hw_gpu, hw_gpu_mem, hw_ram, hw_disk,
       hw_boot, hw_secure_boot, hw_tpm, hw_hvci, hw_dma, hw_virt,
       hw_net_speed, COALESCE(hw_net_mbps,0),
       COALESCE(packet_engine_enabled,0),
       age_group_block_min,
       cpu_temp, gpu_temp, gpu_mem_temp, mb_temp, temps_utc,
       cpu_temp_source, gpu_temp_source,
       extension_last_seen
FROM computers
WHERE COALESCE(removed,0)=0
ORDER BY display_name
""";
        var list = new List<ComputerDto>();
        // One timestamp is taken before the loop so every row is judged against the same moment.
        var now = DateTime.UtcNow;
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // last_seen is stored as round-trip text; DateTime.Parse throws on malformed text, so
            // one bad row makes the whole listing fail.
            DateTime? lastSeen = r.IsDBNull(7) ? null : DateTime.Parse(r.GetString(7), null, System.Globalization.DateTimeStyles.RoundtripKind);
            // A computer counts as online only if it has reported within OnlineTimeoutSeconds; for
            // example, a timeout of 60 with last_seen 45 seconds ago gives true, 90 seconds ago
            // gives false. A null last_seen is always offline.
            var online = lastSeen.HasValue && (now - lastSeen.Value).TotalSeconds <= OnlineTimeoutSeconds;
            list.Add(new ComputerDto
            {
                Id = r.GetInt64(0),
                DisplayName = r.GetString(1),
                Hostname = r.GetString(2),
                IpAddress = r.IsDBNull(3) ? null : r.GetString(3),
                MacAddress = r.IsDBNull(4) ? null : r.GetString(4),
                ExitIp = r.IsDBNull(5) ? null : r.GetString(5),
                MachineGuid = r.GetString(6),
                LastSeenUtc = lastSeen,
                Online = online,
                FilterEnabled = r.GetInt32(8) != 0,
                FilterRunning = r.GetInt32(9) != 0,
                FilterHealthy = !r.IsDBNull(10) && r.GetInt32(10) != 0,
                FilterStatus = r.IsDBNull(11) ? null : r.GetString(11),
                Notes = r.IsDBNull(12) ? null : r.GetString(12),
                OsVersion = r.IsDBNull(13) ? null : r.GetString(13),
                AgentVersion = r.IsDBNull(14) ? null : r.GetString(14),
                AppliedPolicyVersion = r.IsDBNull(15) ? null : r.GetInt64(15),
                PendingCommand = r.IsDBNull(16) ? null : r.GetString(16),
                UploadBps = online ? r.GetInt64(17) : 0,
                DownloadBps = online ? r.GetInt64(18) : 0,
                CpuName = r.IsDBNull(19) ? null : r.GetString(19),
                Motherboard = r.IsDBNull(20) ? null : r.GetString(20),
                OsInfo = r.IsDBNull(21) ? null : r.GetString(21),
                GpuModel = r.IsDBNull(22) ? null : r.GetString(22),
                GpuMemory = r.IsDBNull(23) ? null : r.GetString(23),
                RamInfo = r.IsDBNull(24) ? null : r.GetString(24),
                DiskInfo = r.IsDBNull(25) ? null : r.GetString(25),
                BootMode = r.IsDBNull(26) ? null : r.GetString(26),
                SecureBoot = r.IsDBNull(27) ? null : r.GetString(27),
                Tpm = r.IsDBNull(28) ? null : r.GetString(28),
                Hvci = r.IsDBNull(29) ? null : r.GetString(29),
                DmaProtection = r.IsDBNull(30) ? null : r.GetString(30),
                Virtualization = r.IsDBNull(31) ? null : r.GetString(31),
                NetworkSpeed = r.IsDBNull(32) ? null : r.GetString(32),
                NetworkSpeedMbps = r.IsDBNull(33) ? 0 : r.GetInt64(33),
                PacketEngineEnabled = !r.IsDBNull(34) && r.GetInt32(34) != 0,
                AgeGroupBlockMin = r.IsDBNull(35) ? null : 
r.GetInt32(35) is var ageMin && ageMin > 0 ? ageMin : null,
                CpuTemperature = r.IsDBNull(36) ? null : r.GetDouble(36),
                GpuTemperature = r.IsDBNull(37) ? null : r.GetDouble(37),
                GpuMemoryTemperature = r.IsDBNull(38) ? null : r.GetDouble(38),
                MotherboardTemperature = r.IsDBNull(39) ? null : r.GetDouble(39),
                TemperaturesUtc = r.IsDBNull(40) ? null : DateTime.Parse(r.GetString(40), null, System.Globalization.DateTimeStyles.RoundtripKind),
                CpuTemperatureSource = r.IsDBNull(41) ? null : r.GetString(41),
                GpuTemperatureSource = r.IsDBNull(42) ? null : r.GetString(42),
                ExtensionOnline = !r.IsDBNull(43) && DateTime.TryParse(r.GetString(43), null, System.Globalization.DateTimeStyles.RoundtripKind, out var eo) && (now - eo).TotalSeconds <= ExtensionOnlineSeconds,
            });
        }
        return list;
    }

    /// <summary>
    /// Applies a partial update: only fields that are non-null in the request are written, each in
    /// its own UPDATE with no transaction, so a failure midway leaves earlier fields changed. An id
    /// that matches no row updates nothing and raises no error.
    /// </summary>
    public void UpdateComputer(long id, UpdateComputerRequest req)
    {
        using var conn = Open();
        if (req.DisplayName != null)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE computers SET display_name=$v WHERE id=$id";
            // The display name is trimmed before storing; notes below are stored exactly as sent.
            cmd.Parameters.AddWithValue("$v", req.DisplayName.Trim());
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }
        if (req.Notes != null)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE computers SET notes=$v WHERE id=$id";
            cmd.Parameters.AddWithValue("$v", req.Notes);
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }
        if (req.FilterEnabled.HasValue)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE computers SET filter_enabled=$v WHERE id=$id";
            // Flags are stored as integers 1 or 0, which GetComputers reads back with a non-zero
            // test.
            cmd.Parameters.AddWithValue("$v", req.FilterEnabled.Value ? 1 : 0);
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }
        if (req.PacketEngineEnabled.HasValue)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE computers SET packet_engine_enabled=$v WHERE id=$id";
            cmd.Parameters.AddWithValue("$v", req.PacketEngineEnabled.Value ? 1 : 0);
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }
        if (req.AgeGroupBlockMin.HasValue)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE computers SET age_group_block_min=$v WHERE id=$id";
            var v = req.AgeGroupBlockMin.Value;
            // Zero or negative clears the restriction by writing NULL; for example, 0 removes any
            // age limit while 12 stores 12.
            cmd.Parameters.AddWithValue("$v", v > 0 ? (object)v : DBNull.Value);
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Loads every non-removed computer and searches in memory, so a removed or unknown id returns
    /// null.
    /// </summary>
    public ComputerDto? GetComputer(long id)
        => GetComputers().FirstOrDefault(c => c.Id == id);

    /// <summary>
    /// Lists only computers with a positive age limit; each entry carries the same fixed message
    /// text and the identifiers (MAC, hostname, machine GUID) a caller can use to match a machine.
    /// </summary>
    public List<ComputerAgeRestrictionDto> GetAgeRestrictions()
    {
        return GetComputers()
            .Where(c => c.AgeGroupBlockMin is > 0)
            .Select(c => new ComputerAgeRestrictionDto
            {
                ComputerId = c.Id,
                MacAddress = c.MacAddress,
                Hostname = c.Hostname,
                MachineGuid = c.MachineGuid,
                DisplayName = c.DisplayName,
                AgeGroupBlockMin = c.AgeGroupBlockMin,
                Message = "Bu yaş grubu için yasaklanmıştır",
            })
            .ToList();
    }

    public void DeleteComputer(long id)
    {
        // Deletion is soft: the row stays and is only hidden from GetComputers.
        SoftRemoveComputer(id);
    }

    public void SoftRemoveComputer(long id)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Besides setting removed, live status is reset (filter not running or healthy, zero
        // bandwidth) and any queued command is dropped so nothing is carried over for this row.
        cmd.CommandText = "UPDATE computers SET removed=1, filter_running=0, filter_healthy=0, upload_bps=0, download_bps=0, pending_command=NULL WHERE id=$id";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    public void PurgeComputer(long id)
    {
        // Permanently deletes the row, unlike DeleteComputer; afterwards the id no longer exists
        // in the table.
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM computers WHERE id=$id";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    // ----- Policy (served to agents) -----

    public PolicyDto GetPolicy()
    {
        // Settings and all lists are read over one connection so they come from the same database
        // session.
        using var conn = Open();
        var st = GetSettingsInternal(conn);
        return new PolicyDto
        {
            Version = long.Parse(Get(conn, "settings", "policy_version", "1")),
            EngineEnabled = st.EngineEnabled,
            PacketEngineEnabled = false,
            AllowPacketEngineUnderHvci = false,
            ContentFilterEnabled = st.ContentFilterEnabled,
            HttpsContentInspectEnabled = false,
            WindowCloseEnabled = st.WindowCloseEnabled,
            KeywordBlockDefault = st.KeywordBlockDefault,
            ShowNotifications = st.ShowNotifications,
            KeywordThreshold = 1,
            UploadLimitBps = 0,
            DownloadLimitBps = 0,
            LimitActivationSeconds = 0,
            LogRetentionDays = st.LogRetentionDays,
            BlockQuicUdp443 = st.BlockQuicUdp443,
            AllowedSites = GetSiteDomains(conn, true),
            BlockedSites = GetSiteDomains(conn, false),
            Keywords = st.ContentFilterEnabled ? GetKeywordDtos(conn) : new List<KeywordDto>(),
            TitleKeywords = (st.EngineEnabled && st.WindowCloseEnabled) ? GetTitleKeywordDtos(conn) : new List<KeywordDto>(),
            BlocklistSocialEnabled = st.BlocklistSocialEnabled,
            BlocklistGamblingEnabled = st.BlocklistGamblingEnabled,
            BlocklistSocialVersion = st.BlocklistSocialVersion ?? "",
            BrowserFamilyFilterEnabled = st.BrowserFamilyFilterEnabled,
            BrowserExtensionEnabled = st.BrowserExtensionEnabled,
            BrowserForceSafeSearch = st.BrowserForceSafeSearch,
            BrowserForceYoutubeRestrict = st.BrowserForceYoutubeRestrict,
            BrowserBlockIncognito = st.BrowserBlockIncognito,
            BrowserSafeBrowsing = st.BrowserSafeBrowsing,
            BrowserBlockDoh = st.BrowserBlockDoh,
            DnsLockEnabled = st.DnsLockEnabled,
            Ipv6Disabled = st.Ipv6Disabled,
            DnsPreset = st.DnsPreset ?? "cloudflare",
            DnsPrimary = st.DnsPrimary ?? "1.1.1.1",
            DnsSecondary = st.DnsSecondary ?? "1.0.0.1",
            BlockedExtensions = st.BlockedExtensions,
            VpnDpiEnabled = false,
            VpnDpiPreset = "off",
            VpnAppRules = new List<VpnAppRuleDto>(),
        };
    }

    /// <summary>
    /// The flag picks between the allowed and blocked tables; only enabled rows are returned,
    /// sorted by domain, and an empty table gives an empty list.
    /// </summary>
    private static List<string> GetSiteDomains(SqliteConnection conn, bool allowed)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = allowed
            ? "SELECT domain FROM allowed_sites WHERE enabled=1 ORDER BY domain"
            : "SELECT domain FROM blocked_sites WHERE enabled=1 ORDER BY domain";
        var list = new List<string>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(r.GetString(0));
        return list;
    }

    /// <summary>
    /// Returns enabled content keywords with their weights, sorted alphabetically.
    /// </summary>
    private static List<KeywordDto> GetKeywordDtos(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT keyword, weight FROM blocked_keywords WHERE enabled=1 ORDER BY keyword";
        var list = new List<KeywordDto>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(new KeywordDto { Keyword = r.GetString(0), Weight = r.GetInt32(1) });
        return list;
    }

    /// <summary>
    /// Same shape as GetKeywordDtos but reads the title keyword table.
    /// </summary>
    private static List<KeywordDto> GetTitleKeywordDtos(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT keyword, weight FROM title_keywords WHERE enabled=1 ORDER BY keyword";
        var list = new List<KeywordDto>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(new KeywordDto { Keyword = r.GetString(0), Weight = r.GetInt32(1) });
        return list;
    }

    // ----- Settings -----

    public SettingsDto GetSettings()
    {
        // Public wrapper that opens a connection for GetSettingsInternal, which is static so
        // GetPolicy can reuse its own connection.
        using var conn = Open();
        return GetSettingsInternal(conn);
    }

    private static SettingsDto GetSettingsInternal(SqliteConnection conn)
    {
        // Converts bytes per second to megabits per second; for example, 1,250,000 bps becomes 10
        // Mbps. Zero or negative gives 0.
        double ToMbps(long bps) => bps > 0 ? (bps * 8.0) / 1_000_000.0 : 0;
        // A missing key defaults to "0", meaning no limit; long.Parse throws on non-numeric stored
        // text.
        var up = long.Parse(Get(conn, "settings", "upload_limit_bps", "0"));
        var dl = long.Parse(Get(conn, "settings", "download_limit_bps", "0"));
        return new SettingsDto
        {
            KeywordThreshold = int.Parse(Get(conn, "settings", "keyword_threshold", "1")),
            UploadLimitBps = up,
            DownloadLimitBps = dl,
            LogRetentionDays = int.Parse(Get(conn, "settings", "log_retention_days", "30")),
            BlockQuicUdp443 = Get(conn, "settings", "block_quic_udp443", "1") != "0",
            EngineEnabled = Get(conn, "settings", "engine_enabled", "1") != "0",
            PacketEngineEnabled = Get(conn, "settings", "packet_engine_enabled", "0") != "0",
            AllowPacketEngineUnderHvci = Get(conn, "settings", "allow_packet_engine_under_hvci", "0") != "0",
            ContentFilterEnabled = Get(conn, "settings", "content_filter_enabled", "1") != "0",
            HttpsContentInspectEnabled = Get(conn, "settings", "https_content_inspect", "0") != "0",
            WindowCloseEnabled = Get(conn, "settings", "window_close_enabled", "1") != "0",
            KeywordBlockDefault = Get(conn, "settings", "keyword_block_default", "1") != "0",
            ShowNotifications = Get(conn, "settings", "show_notifications", "1") != "0",
            HardwareAlertsEnabled = Get(conn, "settings", "hardware_alerts_enabled", "1") != "0",
            TemperatureMonitoringEnabled = Get(conn, "settings", "temperature_monitoring_enabled", "1") != "0",
            UploadLimitMbps = ToMbps(up),
            DownloadLimitMbps = ToMbps(dl),
            SpeedLimitMbps = Math.Max(ToMbps(up), ToMbps(dl)),
            LimitActivationSeconds = int.Parse(Get(conn, "settings", "limit_activation_seconds", "0")),
            ClientPasswordSet = !string.IsNullOrEmpty(Get(conn, "settings", "client_password_hash", "")),
            IpLogAutoExport = true,
            IpLogExportHour = int.Parse(Get(conn, "settings", "iplog_export_hour", "22")),
            IpLogExportMinute = int.Parse(Get(conn, "settings", "iplog_export_minute", "0")),
            IpLogExportPath = Get(conn, "settings", "iplog_export_path", DefaultIpLogExportPath()),
            BlocklistSocialEnabled = Get(conn, "settings", "blocklist_social_enabled", "0") != "0",
            BlocklistGamblingEnabled = Get(conn, "settings", "blocklist_gambling_enabled", "0") != "0",
            BlocklistSocialVersion = Get(conn, "settings", "blocklist_social_version", ""),
            BlocklistSocialCount = int.TryParse(Get(conn, "settings", "blocklist_social_count", "0"), out var bsc) ? bsc : 0,
            BlocklistSocialUpdatedUtc = NullIfEmpty(Get(conn, "settings", "blocklist_social_updated_utc", "")),
            BrowserFamilyFilterEnabled = Get(conn, "settings", "browser_family_filter", "1") != "0",
            BrowserExtensionEnabled = Get(conn, "settings", "browser_extension_enabled", "1") != "0",
            BrowserForceSafeSearch = Get(conn, "settings", "browser_force_safesearch", "1") != "0",
            BrowserForceYoutubeRestrict = Get(conn, "settings", "browser_force_youtube", "1") != "0",
            BrowserBlockIncognito = Get(conn, "settings", "browser_block_incognito", "1") != "0",
            BrowserSafeBrowsing = Get(conn, "settings", "browser_safe_browsing", "1") != "0",
            BrowserBlockDoh = Get(conn, "settings", "browser_block_doh", "1") != "0",
            DnsLockEnabled = Get(conn, "settings", "dns_lock_enabled", "1") != "0",
            Ipv6Disabled = Get(conn, "settings", "ipv6_disabled", "0") != "0",
            DnsPreset = Get(conn, "settings", "dns_preset", "cloudflare_family"),
            DnsPrimary = Get(conn, "settings", "dns_primary", "1.1.1.3"),
            DnsSecondary = Get(conn, "settings", "dns_secondary", "1.0.0.3"),
            BlockedExtensions = ParseBlockedExtensions(GetOrNull(conn, "settings", "blocked_extensions") ?? DefaultBlockedExtensionsRaw),
            OyunMenuApiUrl = Get(conn, "settings", "oyunmenu_api_url", "http://127.0.0.1:8980"),
            VpnDpiEnabled = false,
            VpnDpiPreset = "off",
            VpnAppRules = new List<VpnAppRuleDto>(),
        };
    }

    /// <summary>
    /// Turns a JSON array of VPN app rules into a list; blank input, a JSON null, or any
    /// deserialization exception all yield an empty list rather than an error.
    /// </summary>
    private static List<VpnAppRuleDto> ParseVpnRules(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new List<VpnAppRuleDto>();
        try
        {
            var list = JsonSerializer.Deserialize<List<VpnAppRuleDto>>(json);
            return list ?? new List<VpnAppRuleDto>();
        }
        catch { return new List<VpnAppRuleDto>(); }
    }
}
