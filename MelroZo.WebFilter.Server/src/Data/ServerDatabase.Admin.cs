using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;
using MelroZo.WebFilter.Contracts;
using MelroZo.WebFilter.Core.Data;

namespace MelroZo.WebFilter.Server.Data;

public sealed partial class ServerDatabase
{
    // ----- Sites (allowed_sites / blocked_sites) -----

    public List<SiteDto> GetSites(bool allowed)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = $"SELECT id, domain, enabled FROM {(allowed ? "allowed_sites" : "blocked_sites")} ORDER BY domain";
        var list = new List<SiteDto>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new SiteDto { Id = r.GetInt64(0), Domain = r.GetString(1), Enabled = r.GetInt32(2) != 0 });
        return list;
    }

    /// <summary>Alan adını ekler; hata metni döner (null = eklendi).</summary>
    public string? AddSite(bool allowed, string? domain)
    {
        var d = FilterDatabase.NormalizeDomain(domain ?? "");
        if (d.Length == 0)
            return "Alan adı boş olamaz.";
        using (var conn = Open())
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = $"INSERT OR IGNORE INTO {(allowed ? "allowed_sites" : "blocked_sites")}(domain, enabled) VALUES ($d, 1)";
            cmd.Parameters.AddWithValue("$d", d);
            if (cmd.ExecuteNonQuery() == 0)
                return "Bu alan adı zaten listede: " + d;
        }
        BumpPolicyVersion();
        return null;
    }

    public void DeleteSite(bool allowed, long id)
    {
        using (var conn = Open())
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = $"DELETE FROM {(allowed ? "allowed_sites" : "blocked_sites")} WHERE id=$id";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }
        BumpPolicyVersion();
    }

    // ----- URL keywords (blocked_keywords) / window-title keywords (title_keywords) -----

    public List<KeywordAdminDto> GetKeywords(bool title)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = $"SELECT id, keyword, weight, enabled FROM {(title ? "title_keywords" : "blocked_keywords")} ORDER BY keyword";
        var list = new List<KeywordAdminDto>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new KeywordAdminDto { Id = r.GetInt64(0), Keyword = r.GetString(1), Weight = r.GetInt32(2), Enabled = r.GetInt32(3) != 0 });
        return list;
    }

    /// <summary>Kelimeyi ekler; hata metni döner (null = eklendi).</summary>
    public string? AddKeyword(bool title, string? keyword, int weight)
    {
        var k = (keyword ?? "").Trim().ToLowerInvariant();
        if (k.Length == 0)
            return "Kelime boş olamaz.";
        using (var conn = Open())
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = $"INSERT OR IGNORE INTO {(title ? "title_keywords" : "blocked_keywords")}(keyword, weight, enabled) VALUES ($k, $w, 1)";
            cmd.Parameters.AddWithValue("$k", k);
            cmd.Parameters.AddWithValue("$w", Math.Max(1, weight));
            if (cmd.ExecuteNonQuery() == 0)
                return "Bu kelime zaten listede: " + k;
        }
        BumpPolicyVersion();
        return null;
    }

    public void DeleteKeyword(bool title, long id)
    {
        using (var conn = Open())
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = $"DELETE FROM {(title ? "title_keywords" : "blocked_keywords")} WHERE id=$id";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }
        BumpPolicyVersion();
    }

    // ----- Settings save (inverse of GetSettingsInternal) -----

    public void SaveSettings(SettingsDto s)
    {
        static string B(bool v) => v ? "1" : "0";
        static string Bps(double mbps) => mbps > 0 ? ((long)Math.Round(mbps * 1_000_000.0 / 8.0)).ToString(CultureInfo.InvariantCulture) : "0";
        var values = new Dictionary<string, string>
        {
            ["keyword_threshold"] = s.KeywordThreshold.ToString(CultureInfo.InvariantCulture),
            ["log_retention_days"] = s.LogRetentionDays.ToString(CultureInfo.InvariantCulture),
            ["limit_activation_seconds"] = s.LimitActivationSeconds.ToString(CultureInfo.InvariantCulture),
            ["upload_limit_bps"] = Bps(s.UploadLimitMbps),
            ["download_limit_bps"] = Bps(s.DownloadLimitMbps),
            ["block_quic_udp443"] = B(s.BlockQuicUdp443),
            ["engine_enabled"] = B(s.EngineEnabled),
            ["packet_engine_enabled"] = B(s.PacketEngineEnabled),
            ["allow_packet_engine_under_hvci"] = B(s.AllowPacketEngineUnderHvci),
            ["content_filter_enabled"] = B(s.ContentFilterEnabled),
            ["https_content_inspect"] = B(s.HttpsContentInspectEnabled),
            ["window_close_enabled"] = B(s.WindowCloseEnabled),
            ["keyword_block_default"] = B(s.KeywordBlockDefault),
            ["show_notifications"] = B(s.ShowNotifications),
            ["hardware_alerts_enabled"] = B(s.HardwareAlertsEnabled),
            ["temperature_monitoring_enabled"] = B(s.TemperatureMonitoringEnabled),
            ["iplog_export_hour"] = s.IpLogExportHour.ToString(CultureInfo.InvariantCulture),
            ["iplog_export_minute"] = s.IpLogExportMinute.ToString(CultureInfo.InvariantCulture),
            ["blocklist_social_enabled"] = B(s.BlocklistSocialEnabled),
            ["blocklist_gambling_enabled"] = B(s.BlocklistGamblingEnabled),
            ["browser_family_filter"] = B(s.BrowserFamilyFilterEnabled),
            ["browser_extension_enabled"] = B(s.BrowserExtensionEnabled),
            ["browser_force_safesearch"] = B(s.BrowserForceSafeSearch),
            ["browser_force_youtube"] = B(s.BrowserForceYoutubeRestrict),
            ["browser_block_incognito"] = B(s.BrowserBlockIncognito),
            ["browser_safe_browsing"] = B(s.BrowserSafeBrowsing),
            ["browser_block_doh"] = B(s.BrowserBlockDoh),
            ["dns_lock_enabled"] = B(s.DnsLockEnabled),
            ["ipv6_disabled"] = B(s.Ipv6Disabled),
            ["blocked_extensions"] = string.Join(",", s.BlockedExtensions ?? new List<string>()),
        };
        if (!string.IsNullOrWhiteSpace(s.IpLogExportPath)) values["iplog_export_path"] = s.IpLogExportPath.Trim();
        if (!string.IsNullOrWhiteSpace(s.DnsPreset)) values["dns_preset"] = s.DnsPreset.Trim();
        if (s.DnsPrimary != null) values["dns_primary"] = s.DnsPrimary.Trim();
        if (s.DnsSecondary != null) values["dns_secondary"] = s.DnsSecondary.Trim();
        if (!string.IsNullOrWhiteSpace(s.OyunMenuApiUrl)) values["oyunmenu_api_url"] = s.OyunMenuApiUrl.Trim().TrimEnd('/');
        if (!string.IsNullOrEmpty(s.ClientPassword)) values["client_password_hash"] = HashPassword(s.ClientPassword);

        using (var conn = Open())
        using (var tx = conn.BeginTransaction())
        {
            foreach (var (key, value) in values)
                Upsert(conn, "settings", key, value);
            tx.Commit();
        }
        BumpPolicyVersion();
    }

    // ----- IP logs (iplog) -----

    public List<IpLogViewDto> GetLogs(long? computerId, string? fromLocalDay, string? toLocalDay, int limit)
    {
        var where = new List<string>();
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        if (computerId is > 0)
        {
            where.Add("l.computer_id = $cid");
            cmd.Parameters.AddWithValue("$cid", computerId.Value);
        }
        if (TryLocalDayStartUtc(fromLocalDay, 0, out var fromUtc))
        {
            where.Add("l.ts >= $from");
            cmd.Parameters.AddWithValue("$from", fromUtc);
        }
        if (TryLocalDayStartUtc(toLocalDay, 1, out var toUtc))
        {
            where.Add("l.ts < $to");
            cmd.Parameters.AddWithValue("$to", toUtc);
        }
        cmd.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 50_000));
        return ReadLogs(cmd, (where.Count > 0 ? "WHERE " + string.Join(" AND ", where) : "") + " ORDER BY l.id DESC LIMIT $limit").ToList();
    }

    public void ClearLogs()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM iplog";
        cmd.ExecuteNonQuery();
    }

    public void PurgeOldLogs(int retentionDays)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM iplog WHERE ts < $cut";
        cmd.Parameters.AddWithValue("$cut", DateTime.UtcNow.AddDays(-retentionDays).ToString("o"));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// iplog_last_exported_id'den sonraki kayıtları iplog_export_path klasörüne CSV + TXT yazar
    /// (her CSV parçası en fazla IpLogCsvMaxBytes). İlk CSV yolunu döner; yeni kayıt yoksa klasör + "(yeni kayit yok)".
    /// </summary>
    public string ExportIpLogs()
    {
        using var conn = Open();
        var dir = Get(conn, "settings", "iplog_export_path", "");
        if (string.IsNullOrWhiteSpace(dir))
            dir = DefaultIpLogExportPath();
        long.TryParse(Get(conn, "settings", "iplog_last_exported_id", "0"), out var lastId);

        using var cmd = conn.CreateCommand();
        cmd.Parameters.AddWithValue("$last", lastId);
        string[] cols = ["PC", "MAC", "LAN IP", "Çıkış IPv4", "Çıkış IPv6", "Zaman", "Adres satırı", "Port", "Uzak IP", "Yasak?", "Tip", "Domain", "Protokol"];
        var stamp = DateTime.Now.ToString("yyyy-MM-dd_HHmmss", CultureInfo.InvariantCulture);
        string? firstPath = null;
        StreamWriter? csv = null, txt = null;
        var part = 0;
        long csvBytes = 0;
        var maxId = lastId;
        try
        {
            foreach (var l in ReadLogs(cmd, "WHERE l.id > $last ORDER BY l.id"))
            {
                string[] row =
                [
                    l.ComputerName ?? "", l.MacAddress ?? "", l.LocalIp ?? "", l.ExitIp ?? "", l.ExitIpV6 ?? "",
                    l.TimeLocal, l.Url ?? l.Domain ?? "", l.RemotePort.ToString(CultureInfo.InvariantCulture),
                    l.RemoteIp ?? "", l.ActionTr, l.MatchTypeTr, l.Domain ?? "", l.Protocol ?? ""
                ];
                var line = CsvLine(row);
                var lineBytes = Encoding.UTF8.GetByteCount(line) + Environment.NewLine.Length;
                if (csv == null || txt == null || csvBytes + lineBytes > IpLogCsvMaxBytes)
                {
                    csv?.Dispose();
                    txt?.Dispose();
                    Directory.CreateDirectory(dir);
                    var name = "IpLog_" + stamp + (++part > 1 ? "_" + part : "");
                    var csvPath = Path.Combine(dir, name + ".csv");
                    firstPath ??= csvPath;
                    csv = new StreamWriter(csvPath, false, new UTF8Encoding(true));
                    txt = new StreamWriter(Path.Combine(dir, name + ".txt"), false, new UTF8Encoding(true));
                    var header = CsvLine(cols);
                    csv.WriteLine(header);
                    csvBytes = 3 /* BOM */ + Encoding.UTF8.GetByteCount(header) + Environment.NewLine.Length;
                    txt.WriteLine(string.Join('\t', cols));
                }
                csv.WriteLine(line);
                csvBytes += lineBytes;
                txt.WriteLine(string.Join('\t', row.Select(v => v.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' '))));
                maxId = l.Id;
            }
        }
        finally
        {
            csv?.Dispose();
            txt?.Dispose();
        }

        if (firstPath == null)
            return dir + " (yeni kayit yok)";
        Upsert(conn, "settings", "iplog_last_exported_id", maxId.ToString(CultureInfo.InvariantCulture));
        return firstPath;
    }

    private static string CsvLine(IEnumerable<string> values)
        => string.Join(",", values.Select(v => v.IndexOfAny([',', '"', '\r', '\n']) >= 0 ? "\"" + v.Replace("\"", "\"\"") + "\"" : v));

    private static IEnumerable<IpLogViewDto> ReadLogs(SqliteCommand cmd, string tail)
    {
        cmd.CommandText = """
SELECT l.id, COALESCE(l.computer_id,0), c.display_name, l.ts, l.action, l.match_type,
       COALESCE(l.mac_address, c.mac_address), l.local_ip, l.exit_ip, COALESCE(l.exit_ip_v6, c.exit_ip_v6), l.url, l.domain,
       l.remote_ip, l.remote_port, l.protocol, l.reason
FROM iplog l LEFT JOIN computers c ON c.id = l.computer_id
""" + "\n" + tail;
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var ts = DateTime.Parse(r.GetString(3), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
            var action = r.GetString(4);
            var match = r.IsDBNull(5) ? null : r.GetString(5);
            yield return new IpLogViewDto
            {
                Id = r.GetInt64(0),
                ComputerId = r.GetInt64(1),
                ComputerName = r.IsDBNull(2) ? null : r.GetString(2),
                TimestampUtc = DateTime.SpecifyKind(ts, DateTimeKind.Utc),
                TimeLocal = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(ts, DateTimeKind.Utc), TurkeyTz).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                Action = action,
                ActionTr = action.ToLowerInvariant() switch { "block" => "Engellendi", "allow" => "İzin verildi", _ => action },
                MatchType = match,
                MatchTypeTr = (match ?? "").ToLowerInvariant() switch
                {
                    "site" => "Yasaklı site",
                    "keyword" => "Yasaklı kelime",
                    "pack" => "Hazır engel listesi",
                    "ip" => "Yasaklı IP",
                    "quic" => "QUIC / HTTP3 engeli",
                    "allow" => "Ziyaret",
                    _ => match ?? ""
                },
                MacAddress = r.IsDBNull(6) ? null : r.GetString(6),
                LocalIp = r.IsDBNull(7) ? null : r.GetString(7),
                ExitIp = r.IsDBNull(8) ? null : r.GetString(8),
                ExitIpV6 = r.IsDBNull(9) ? null : r.GetString(9),
                Url = r.IsDBNull(10) ? null : r.GetString(10),
                Domain = r.IsDBNull(11) ? null : r.GetString(11),
                RemoteIp = r.IsDBNull(12) ? null : r.GetString(12),
                RemotePort = r.GetInt32(13),
                Protocol = r.IsDBNull(14) ? null : r.GetString(14),
                Reason = r.IsDBNull(15) ? null : r.GetString(15),
            };
        }
    }

    /// <summary>Yerel (Türkiye) "yyyy-MM-dd" gününün başlangıcını (+addDays) UTC ISO metin olarak verir.</summary>
    private static bool TryLocalDayStartUtc(string? day, int addDays, out string utcIso)
    {
        utcIso = "";
        if (!DateTime.TryParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            return false;
        utcIso = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(d.AddDays(addDays), DateTimeKind.Unspecified), TurkeyTz).ToString("o");
        return true;
    }

    /// <summary>Türkiye saat dilimi (Windows ve IANA adıyla), bulunamazsa yerel saat; bir kez aranır.</summary>
    private static readonly TimeZoneInfo TurkeyTz = FindTurkeyZone();

    private static TimeZoneInfo FindTurkeyZone()
    {
        try { return TimeZoneInfo.FindSystemTimeZoneById("Turkey Standard Time"); }
        catch
        {
            try { return TimeZoneInfo.FindSystemTimeZoneById("Europe/Istanbul"); }
            catch { return TimeZoneInfo.Local; }
        }
    }
}
