/*
 * Keeps the SQLite computers table in step with the agents that report to the server. Register
 * looks for an existing row by machine GUID, then by normalized MAC, then by hostname plus IP. It
 * updates the row it finds or inserts a new one with a fresh token, then soft-removes other active
 * rows sharing that MAC or that hostname and IP. Heartbeat checks the id and token pair and turns
 * the agent's cumulative session byte counters into deltas against the last stored report. It then
 * writes status and optional hardware columns in the same command that reads back the filter flags
 * and any pending command. DedupeComputers applies the same soft removal across the whole table,
 * keeping the most recently seen row of each group.
 */
using Microsoft.Data.Sqlite;
using MelroZo.WebFilter.Contracts;

namespace MelroZo.WebFilter.Server.Data;

public sealed partial class ServerDatabase
{
    /// <summary>
    /// Returns the row id, agent token and display name for the calling machine. A matched row
    /// keeps its existing token, so an agent that registers again keeps the credential it already
    /// holds.
    /// </summary>
    public RegisterResponse Register(RegisterRequest req, string remoteIp)
    {
        using var conn = Open();
        // A request without a GUID gets a new random one, so the GUID lookup below cannot match
        // and matching falls through to MAC and then hostname plus IP.
        var guid = string.IsNullOrWhiteSpace(req.MachineGuid) ? Guid.NewGuid().ToString("N") : req.MachineGuid.Trim();
        // Because a blank hostname becomes "unknown", host is never blank below, and only the IP
        // decides whether the hostname-plus-IP lookup runs.
        var host = string.IsNullOrWhiteSpace(req.Hostname) ? "unknown" : req.Hostname.Trim();
        var dn = string.IsNullOrWhiteSpace(req.DisplayName) ? host : req.DisplayName.Trim();
        var ip = string.IsNullOrWhiteSpace(req.IpAddress) ? remoteIp : req.IpAddress;
        // Either null or 12 uppercase hex digits with no separators, which is the form the SQL
        // comparisons build from the stored column.
        var mac = NormalizeMacAddress(req.MacAddress);

        long? existingId = null;
        string? existingToken = null;
        string? existingName = null;

        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT id, agent_token, display_name FROM computers WHERE machine_guid = $g LIMIT 1";
            cmd.Parameters.AddWithValue("$g", guid);
            using var r = cmd.ExecuteReader();
            if (r.Read()) { existingId = r.GetInt64(0); existingToken = r.GetString(1); existingName = r.GetString(2); }
        }

        // Runs only when the GUID found nothing. Stored MACs are upper-cased and stripped of ':'
        // and '-' before comparing, so "aa:bb:cc:dd:ee:ff" matches "AABBCCDDEEFF". Among several
        // matches, an active row (removed 0 or NULL) beats a removed one, then the latest
        // last_seen wins, then the highest id.
        if (existingId is null && !string.IsNullOrEmpty(mac))
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                SELECT id, agent_token, display_name FROM computers
                WHERE REPLACE(REPLACE(UPPER(IFNULL(mac_address,'')), ':', ''), '-', '') = $mac
                ORDER BY COALESCE(removed,0) ASC, datetime(IFNULL(last_seen,'1970-01-01')) DESC, id DESC
                LIMIT 1
                """;
            cmd.Parameters.AddWithValue("$mac", mac);
            using var r = cmd.ExecuteReader();
            if (r.Read()) { existingId = r.GetInt64(0); existingToken = r.GetString(1); existingName = r.GetString(2); }
        }

        // Hostname is compared case-insensitively and IP exactly, with the same tie-breaking order
        // as the MAC lookup.
        if (existingId is null && !string.IsNullOrWhiteSpace(host) && !string.IsNullOrWhiteSpace(ip))
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                SELECT id, agent_token, display_name FROM computers
                WHERE LOWER(IFNULL(hostname,'')) = LOWER($h)
                  AND IFNULL(ip_address,'') = $ip
                ORDER BY COALESCE(removed,0) ASC, datetime(IFNULL(last_seen,'1970-01-01')) DESC, id DESC
                LIMIT 1
                """;
            cmd.Parameters.AddWithValue("$h", host);
            cmd.Parameters.AddWithValue("$ip", ip);
            using var r = cmd.ExecuteReader();
            if (r.Read()) { existingId = r.GetInt64(0); existingToken = r.GetString(1); existingName = r.GetString(2); }
        }

        // On a match the row is revived (removed=0) and the stored GUID is overwritten with the
        // current one. This lets the next registration match on GUID directly even when this one
        // matched by MAC or hostname and IP.
        if (existingId is { } computerId && existingToken is not null)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                UPDATE computers SET hostname=$h, ip_address=$ip,
                  mac_address=COALESCE($mac, mac_address),
                  machine_guid=$g,
                  exit_ip=COALESCE($exit, exit_ip),
                  os_version=$os, agent_version=$av, last_seen=$ts, removed=0,
                  display_name=$n
                WHERE id=$id
                """;
            cmd.Parameters.AddWithValue("$h", host);
            cmd.Parameters.AddWithValue("$ip", (object?)ip ?? DBNull.Value);
            // The compact MAC is stored in colon form. When no usable MAC was sent, COALESCE in
            // the SQL keeps the stored value instead of clearing it.
            cmd.Parameters.AddWithValue("$mac", !string.IsNullOrEmpty(mac) ? FormatMacColon(mac) : DBNull.Value);
            cmd.Parameters.AddWithValue("$g", guid);
            cmd.Parameters.AddWithValue("$exit", (object?)req.ExitIp ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$os", (object?)req.OsVersion ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$av", (object?)req.AgentVersion ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$ts", DateTime.UtcNow.ToString("o"));
            // When the request leaves the display name blank and a name is already stored, that
            // name stays. Otherwise dn is written, which is the requested name, or the hostname if
            // none was given.
            cmd.Parameters.AddWithValue("$n", string.IsNullOrWhiteSpace(req.DisplayName) && !string.IsNullOrWhiteSpace(existingName) ? existingName : dn);
            cmd.Parameters.AddWithValue("$id", computerId);
            cmd.ExecuteNonQuery();
            // Runs after the update, with this row's id excluded, so only other active rows
            // sharing the MAC or the hostname and IP are retired.
            SoftRemoveDuplicateComputers(conn, computerId, mac, host, ip);
            // The name returned is the one read before the update when it was non-blank, and dn
            // only when the stored name was empty.
            return new RegisterResponse { ComputerId = computerId, AgentToken = existingToken, DisplayName = string.IsNullOrWhiteSpace(existingName) ? dn : existingName! };
        }

        // The "N" format gives 32 hex digits with no hyphens. This is the value that ValidateAgent
        // and Heartbeat later compare against.
        var token = Guid.NewGuid().ToString("N");
        using var ins = conn.CreateCommand();
        ins.CommandText = """
            INSERT INTO computers(display_name, hostname, ip_address, mac_address, exit_ip, machine_guid, agent_token, last_seen, os_version, agent_version)
            VALUES ($n,$h,$ip,$mac,$exit,$g,$t,$ts,$os,$av);
            SELECT last_insert_rowid();
            """;
        ins.Parameters.AddWithValue("$n", dn);
        ins.Parameters.AddWithValue("$h", host);
        ins.Parameters.AddWithValue("$ip", (object?)ip ?? DBNull.Value);
        ins.Parameters.AddWithValue("$mac", !string.IsNullOrEmpty(mac) ? FormatMacColon(mac) : DBNull.Value);
        ins.Parameters.AddWithValue("$exit", (object?)req.ExitIp ?? DBNull.Value);
        ins.Parameters.AddWithValue("$g", guid);
        ins.Parameters.AddWithValue("$t", token);
        ins.Parameters.AddWithValue("$ts", DateTime.UtcNow.ToString("o"));
        ins.Parameters.AddWithValue("$os", (object?)req.OsVersion ?? DBNull.Value);
        ins.Parameters.AddWithValue("$av", (object?)req.AgentVersion ?? DBNull.Value);
        // The batch ends with SELECT last_insert_rowid(), so the scalar is the id of the row just
        // inserted.
        var newId = (long)(ins.ExecuteScalar() ?? 0L);
        SoftRemoveDuplicateComputers(conn, newId, mac, host, ip);
        return new RegisterResponse { ComputerId = newId, AgentToken = token, DisplayName = dn };
    }

    /// <summary>
    /// Marks matching rows as removed and resets their live fields (filter flags, bandwidth,
    /// pending command) rather than deleting them. This keeps the rows in the table while taking
    /// them out of the active set. Each criterion is skipped when its input is missing, and rows
    /// already removed are left untouched.
    /// </summary>
    private static void SoftRemoveDuplicateComputers(SqliteConnection conn, long keepId, string? mac, string? hostname, string? ip)
    {
        if (!string.IsNullOrEmpty(mac))
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                UPDATE computers SET removed=1, filter_running=0, filter_healthy=0,
                  upload_bps=0, download_bps=0, pending_command=NULL
                WHERE id <> $keep
                  AND COALESCE(removed,0)=0
                  AND REPLACE(REPLACE(UPPER(IFNULL(mac_address,'')), ':', ''), '-', '') = $mac
                """;
            cmd.Parameters.AddWithValue("$keep", keepId);
            cmd.Parameters.AddWithValue("$mac", mac);
            cmd.ExecuteNonQuery();
        }

        if (!string.IsNullOrWhiteSpace(hostname) && !string.IsNullOrWhiteSpace(ip))
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                UPDATE computers SET removed=1, filter_running=0, filter_healthy=0,
                  upload_bps=0, download_bps=0, pending_command=NULL
                WHERE id <> $keep
                  AND COALESCE(removed,0)=0
                  AND LOWER(IFNULL(hostname,'')) = LOWER($h)
                  AND IFNULL(ip_address,'') = $ip
                """;
            cmd.Parameters.AddWithValue("$keep", keepId);
            cmd.Parameters.AddWithValue("$h", hostname);
            cmd.Parameters.AddWithValue("$ip", ip);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>Eski sürümlerde oluşan mükerrer satırları gösterimde yumuşak-kapat.</summary>
    public void DedupeComputers()
    {
        // Opens its own connection and runs the sweep in two passes: first by MAC, then by
        // hostname and IP.
        using var conn = Open();
        DedupeComputersInternal(conn);
    }

    private static void DedupeComputersInternal(SqliteConnection conn)
    {
        using (var cmd = conn.CreateCommand())
        {
            // Only rows whose normalized MAC has at least 12 characters take part, so rows with
            // blank MACs are not grouped together. Within each MAC the newest row comes first. For
            // example, rows A (seen yesterday) and B (seen today) with the same MAC sort as B then
            // A, so B is kept and A is collected.
            cmd.CommandText = """
                SELECT REPLACE(REPLACE(UPPER(IFNULL(mac_address,'')), ':', ''), '-', '') AS m,
                       id, IFNULL(last_seen,'')
                FROM computers
                WHERE COALESCE(removed,0)=0
                  AND LENGTH(REPLACE(REPLACE(UPPER(IFNULL(mac_address,'')), ':', ''), '-', '')) >= 12
                ORDER BY m, datetime(IFNULL(last_seen,'1970-01-01')) DESC, id DESC
                """;
            using var r = cmd.ExecuteReader();
            string? curMac = null;
            long keepId = 0;
            var toRemove = new List<long>();
            while (r.Read())
            {
                var m = r.GetString(0);
                var id = r.GetInt64(1);
                // The first row of each new MAC value opens a group and survives. Every later row
                // with the same MAC is queued for removal.
                if (!string.Equals(curMac, m, StringComparison.Ordinal))
                {
                    curMac = m;
                    keepId = id;
                    continue;
                }
                toRemove.Add(id);
            }
            // All ids are collected first and written only after the reader is closed, so the scan
            // and the updates do not overlap.
            r.Close();
            foreach (var rid in toRemove)
            {
                using var up = conn.CreateCommand();
                up.CommandText = """
                    UPDATE computers SET removed=1, filter_running=0, filter_healthy=0,
                      upload_bps=0, download_bps=0, pending_command=NULL WHERE id=$id
                    """;
                up.Parameters.AddWithValue("$id", rid);
                up.ExecuteNonQuery();
            }
        }

        // This query runs after the MAC pass has committed its updates, so rows already retired by
        // MAC are excluded by the removed filter. Rows with an empty hostname or IP never take
        // part.
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = """
                SELECT LOWER(IFNULL(hostname,'')), IFNULL(ip_address,''), id
                FROM computers
                WHERE COALESCE(removed,0)=0
                  AND LENGTH(IFNULL(hostname,'')) > 0
                  AND LENGTH(IFNULL(ip_address,'')) > 0
                ORDER BY 1, 2, datetime(IFNULL(last_seen,'1970-01-01')) DESC, id DESC
                """;
            using var r = cmd.ExecuteReader();
            string? curKey = null;
            var toRemove = new List<long>();
            while (r.Read())
            {
                var key = r.GetString(0) + "|" + r.GetString(1);
                var id = r.GetInt64(2);
                if (!string.Equals(curKey, key, StringComparison.Ordinal)) { curKey = key; continue; }
                toRemove.Add(id);
            }
            r.Close();
            foreach (var rid in toRemove)
            {
                using var up = conn.CreateCommand();
                up.CommandText = """
                    UPDATE computers SET removed=1, filter_running=0, filter_healthy=0,
                      upload_bps=0, download_bps=0, pending_command=NULL WHERE id=$id
                    """;
                up.Parameters.AddWithValue("$id", rid);
                up.ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// Drops every non-hex character and keeps the first 12 hex digits, upper-cased. For example,
    /// "aa-bb-cc-dd-ee-ff" becomes "AABBCCDDEEFF". Input with fewer than 12 hex digits, or a blank
    /// value, gives null.
    /// </summary>
    private static string? NormalizeMacAddress(string? mac)
    {
        if (string.IsNullOrWhiteSpace(mac)) return null;
        var hex = new string(mac.Where(Uri.IsHexDigit).ToArray());
        if (hex.Length < 12) return null;
        return hex[..12].ToUpperInvariant();
    }

    /// <summary>
    /// Turns "AABBCCDDEEFF" into "AA:BB:CC:DD:EE:FF". The input needs at least 12 characters, which
    /// NormalizeMacAddress guarantees for the values passed here.
    /// </summary>
    private static string FormatMacColon(string compact12) =>
        string.Join(":", Enumerable.Range(0, 6).Select(i => compact12.Substring(i * 2, 2)));
    /// <summary>
    /// True when a row has both this id and this token. The removed flag is not checked, so a
    /// soft-removed computer still validates.
    /// </summary>
    public bool ValidateAgent(long computerId, string token)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT 1 FROM computers WHERE id=$id AND agent_token=$t";
        cmd.Parameters.AddWithValue("$id", computerId);
        cmd.Parameters.AddWithValue("$t", token);
        // The query selects the constant 1, so any match gives a non-null scalar and no match
        // gives null.
        return cmd.ExecuteScalar() is not null;
    }

    public HeartbeatResponse Heartbeat(HeartbeatRequest req, string remoteIp)
    {
        using var conn = Open();

        long upBase = 0, downBase = 0;
        using (var bc = conn.CreateCommand())
        {
            // Reads the session totals from the previous heartbeat, and the same query acts as the
            // id and token check. A mismatch returns Ok=false before anything is written.
            bc.CommandText = "SELECT COALESCE(session_up_report,0), COALESCE(session_down_report,0) FROM computers WHERE id=$id AND agent_token=$t";
            bc.Parameters.AddWithValue("$id", req.ComputerId);
            bc.Parameters.AddWithValue("$t", req.AgentToken);
            using var br = bc.ExecuteReader();
            if (!br.Read()) return new HeartbeatResponse { Ok = false };
            upBase = br.GetInt64(0);
            downBase = br.GetInt64(1);
        }

        // Negative counters are clamped to zero before the delta is taken.
        var totalUp = Math.Max(0L, req.SessionUploadBytes);
        var totalDown = Math.Max(0L, req.SessionDownloadBytes);
        // Normally the delta is the growth since the last report: a base of 1000 and a total of
        // 1500 give 500. A total below the base is treated as a counter that started over, so a
        // total of 300 against a base of 1000 counts all 300.
        var deltaUp = totalUp >= upBase ? totalUp - upBase : totalUp;
        var deltaDown = totalDown >= downBase ? totalDown - downBase : totalDown;
        if (deltaUp == 0 && deltaDown == 0 && (req.UploadBps > 0 || req.DownloadBps > 0))
        {
            // Sayaçlar artmadı ama anlık hız pozitif: bir heartbeat aralığı (1 sn) kadar tahmini byte artışı ekle.
            deltaUp = Math.Max(0L, req.UploadBps);
            deltaDown = Math.Max(0L, req.DownloadBps);
        }
        // AddUsageDelta is called only when some traffic is counted, so idle heartbeats add
        // nothing.
        if (deltaUp > 0 || deltaDown > 0)
            AddUsageDelta(conn, req.ComputerId, deltaUp, deltaDown);

        // Two SQL texts share all the common parameters. The hardware columns and their parameters
        // are added only when the request carries hardware data.
        var hw = req.Hardware;
        using var cmd = conn.CreateCommand();
        if (hw is not null)
        {
            // Every hardware column uses COALESCE, so a value that arrives as null leaves the
            // stored one in place. Network Mbps is replaced only when the reported value is above
            // zero.
            cmd.CommandText = """
                UPDATE computers SET
                  last_seen=$ts,
                  filter_running=$fr,
                  filter_healthy=$fh,
                  filter_status=COALESCE($fs, filter_status),
                  ip_address=COALESCE($ip, ip_address),
                  mac_address=COALESCE($mac, mac_address),
                  exit_ip=COALESCE($exit, exit_ip),
                  exit_ip_v6=COALESCE($exit6, exit_ip_v6),
                  agent_version=COALESCE($av, agent_version),
                  applied_policy_version=COALESCE($pv, applied_policy_version),
                  upload_bps=$up,
                  download_bps=$down,
                  session_up_report=$sup,
                  session_down_report=$sdown,
                  removed=0,
                  hw_cpu=COALESCE($hw_cpu, hw_cpu),
                  hw_motherboard=COALESCE($hw_mb, hw_motherboard),
                  hw_os=COALESCE($hw_os, hw_os),
                  hw_gpu=COALESCE($hw_gpu, hw_gpu),
                  hw_gpu_mem=COALESCE($hw_gpum, hw_gpu_mem),
                  hw_ram=COALESCE($hw_ram, hw_ram),
                  hw_disk=COALESCE($hw_disk, hw_disk),
                  hw_boot=COALESCE($hw_boot, hw_boot),
                  hw_secure_boot=COALESCE($hw_sb, hw_secure_boot),
                  hw_tpm=COALESCE($hw_tpm, hw_tpm),
                  hw_hvci=COALESCE($hw_hvci, hw_hvci),
                  hw_dma=COALESCE($hw_dma, hw_dma),
                  hw_virt=COALESCE($hw_virt, hw_virt),
                  hw_net_speed=COALESCE($hw_net, hw_net_speed),
                  hw_net_mbps=CASE WHEN $hw_mbps > 0 THEN $hw_mbps ELSE hw_net_mbps END
                WHERE id=$id AND agent_token=$t;
                SELECT filter_enabled, pending_command, COALESCE(packet_engine_enabled,0)
                FROM computers WHERE id=$id AND agent_token=$t;
                """;
            cmd.Parameters.AddWithValue("$hw_cpu", (object?)NullIfEmpty(hw.CpuName) ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$hw_mb", (object?)NullIfEmpty(hw.Motherboard) ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$hw_os", (object?)NullIfEmpty(hw.OsInfo) ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$hw_gpu", (object?)NullIfEmpty(hw.GpuModel) ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$hw_gpum", (object?)NullIfEmpty(hw.GpuMemory) ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$hw_ram", (object?)NullIfEmpty(hw.RamInfo) ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$hw_disk", (object?)NullIfEmpty(hw.DiskInfo) ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$hw_boot", (object?)NullIfEmpty(hw.BootMode) ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$hw_sb", (object?)NullIfEmpty(hw.SecureBoot) ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$hw_tpm", (object?)NullIfEmpty(hw.Tpm) ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$hw_hvci", (object?)NullIfEmpty(hw.Hvci) ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$hw_dma", (object?)NullIfEmpty(hw.DmaProtection) ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$hw_virt", (object?)NullIfEmpty(hw.Virtualization) ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$hw_net", (object?)NullIfEmpty(hw.NetworkSpeed) ?? DBNull.Value);
            // Clamped so that a negative speed becomes 0 and, through the CASE in the SQL, keeps
            // the stored speed.
            cmd.Parameters.AddWithValue("$hw_mbps", Math.Max(0L, hw.NetworkSpeedMbps));
        }
        else
        {
            cmd.CommandText = """
                UPDATE computers SET
                  last_seen=$ts,
                  filter_running=$fr,
                  filter_healthy=$fh,
                  filter_status=COALESCE($fs, filter_status),
                  ip_address=COALESCE($ip, ip_address),
                  mac_address=COALESCE($mac, mac_address),
                  exit_ip=COALESCE($exit, exit_ip),
                  exit_ip_v6=COALESCE($exit6, exit_ip_v6),
                  agent_version=COALESCE($av, agent_version),
                  applied_policy_version=COALESCE($pv, applied_policy_version),
                  upload_bps=$up,
                  download_bps=$down,
                  session_up_report=$sup,
                  session_down_report=$sdown,
                  removed=0
                WHERE id=$id AND agent_token=$t;
                SELECT filter_enabled, pending_command, COALESCE(packet_engine_enabled,0)
                FROM computers WHERE id=$id AND agent_token=$t;
                """;
        }
        cmd.Parameters.AddWithValue("$ts", DateTime.UtcNow.ToString("o"));
        cmd.Parameters.AddWithValue("$fr", req.FilterRunning ? 1 : 0);
        cmd.Parameters.AddWithValue("$fh", req.FilterHealthy ? 1 : 0);
        cmd.Parameters.AddWithValue("$fs", (object?)req.FilterStatus ?? DBNull.Value);
        // The agent's own reported IP is preferred, and the connection's remote IP is used only
        // when that is blank.
        var ip = string.IsNullOrWhiteSpace(req.IpAddress) ? remoteIp : req.IpAddress;
        cmd.Parameters.AddWithValue("$ip", (object?)ip ?? DBNull.Value);
        // The MAC is passed through as sent, unlike Register, which normalizes it first.
        cmd.Parameters.AddWithValue("$mac", (object?)req.MacAddress ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$exit", (object?)req.ExitIp ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$exit6", (object?)req.ExitIpV6 ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$av", (object?)req.AgentVersion ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$pv", (object?)req.AppliedPolicyVersion ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$up", Math.Max(0L, req.UploadBps));
        cmd.Parameters.AddWithValue("$down", Math.Max(0L, req.DownloadBps));
        // Storing the raw totals makes them the base for the next heartbeat's delta calculation.
        cmd.Parameters.AddWithValue("$sup", totalUp);
        cmd.Parameters.AddWithValue("$sdown", totalDown);
        cmd.Parameters.AddWithValue("$id", req.ComputerId);
        cmd.Parameters.AddWithValue("$t", req.AgentToken);
        // The reader's row comes from the trailing SELECT, which runs after the UPDATE, so it
        // reflects the row as just written. Setting removed=0 also brings a soft-removed computer
        // back when it reports.
        using var r = cmd.ExecuteReader();
        // No row means the id and token no longer match a record, and the heartbeat is rejected.
        if (!r.Read()) return new HeartbeatResponse { Ok = false };
        var enabled = r.GetInt32(0) != 0;
        var pending = r.IsDBNull(1) ? null : r.GetString(1);
        var pe = !r.IsDBNull(2) && r.GetInt32(2) != 0;
        // The reader is closed before the temperature sample and the settings reads use the same
        // connection.
        r.Close();
        if (req.Temperatures is not null)
        {
            RecordTemperatureSample(conn, req.ComputerId, req.Temperatures);
        }
        // Both settings are compared with "0", so any other stored value turns the feature on.
        // Temperature monitoring defaults to on and packet engine under HVCI defaults to off.
        var tempEn = Get(conn, "settings", "temperature_monitoring_enabled", "1") != "0";
        var allowPeHvci = Get(conn, "settings", "allow_packet_engine_under_hvci", "0") != "0";
        // The policy version is fetched through GetPolicyVersion rather than on this connection,
        // and the interval sent back to the agent is fixed at one second.
        return new HeartbeatResponse
        {
            Ok = true,
            FilterEnabled = enabled,
            PacketEngineEnabled = pe,
            AllowPacketEngineUnderHvci = allowPeHvci,
            PolicyVersion = GetPolicyVersion(),
            PendingCommand = pending,
            HeartbeatIntervalSeconds = 1,
            TemperatureMonitoringEnabled = tempEn,
        };
    }
}
