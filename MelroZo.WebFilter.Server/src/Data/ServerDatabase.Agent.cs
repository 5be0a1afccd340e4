using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using MelroZo.WebFilter.Core.Data;

namespace MelroZo.WebFilter.Server.Data;

public sealed partial class ServerDatabase
{
    private static DateTime _lastTempPurgeUtc = DateTime.MinValue;

    /// <summary>Setup'ın yazdığı server.json (listenIp, listenPort, ethernetIp, hashrateApiKey).</summary>
    public string ServerJsonPath => Path.Combine(DataDir, "server.json");

    private static string? NullIfEmpty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

    private static string? GetOrNull(SqliteConnection conn, string table, string key)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT value FROM " + table + " WHERE key = $k";
        cmd.Parameters.AddWithValue("$k", key);
        return cmd.ExecuteScalar() as string;
    }

    /// <summary>".exe, msi;.ZIP" → [".exe", ".msi", ".zip"]: virgül, noktalı virgül ve boşlukla ayrılır.</summary>
    private static List<string> ParseBlockedExtensions(string raw) =>
        raw.Split([',', ';', ' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim().ToLowerInvariant())
            .Select(x => x.StartsWith('.') ? x : "." + x)
            .Where(x => x.Length > 1)
            .Distinct()
            .ToList();

    /// <summary>Kablolu ağı tercih eden ilk IPv4 (loopback ve 169.254.* hariç).</summary>
    private static string SuggestLanIp()
    {
        string? fallback = null;
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;
                foreach (var addr in nic.GetIPProperties().UnicastAddresses)
                {
                    var ip = addr.Address.ToString();
                    if (addr.Address.AddressFamily != AddressFamily.InterNetwork || ip.StartsWith("169.254.", StringComparison.Ordinal))
                        continue;
                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet || nic.Name.Contains("Ethernet", StringComparison.OrdinalIgnoreCase))
                        return ip;
                    fallback ??= ip;
                }
            }
        }
        catch
        {
        }
        return fallback ?? "127.0.0.1";
    }

    /// <summary>İstemci şifresi: rastgele tuzla PBKDF2 (HashPasswordPbkdf2). settings.client_password_hash bu biçimde saklanır.</summary>
    private static string HashPassword(string password) =>
        HashPasswordPbkdf2(password, Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)));

    /// <summary>Eski biçim: tuzsuz SHA-256 (hex); yalnız eski kayıtları doğrulamak için.</summary>
    private static string LegacyHashPassword(string password) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(password)));

    public void SetBlocklistSocialMeta(string version, int count, DateTime updatedUtc)
    {
        bool changed;
        using (var conn = Open())
        {
            changed = Get(conn, "settings", "blocklist_social_version", "") != version;
            Upsert(conn, "settings", "blocklist_social_version", version);
            Upsert(conn, "settings", "blocklist_social_count", count.ToString());
            Upsert(conn, "settings", "blocklist_social_updated_utc", updatedUtc.ToUniversalTime().ToString("o"));
        }
        if (changed)
            BumpPolicyVersion();
    }

    /// <summary>server.json'daki listenIp/listenPort (Setup'ta seçilen) server_config'e alınır; tek kaynak server.json'dır.</summary>
    private void ImportServerJson()
    {
        try
        {
            if (!File.Exists(ServerJsonPath)) return;
            var node = JsonNode.Parse(File.ReadAllText(ServerJsonPath)) as JsonObject;
            using var conn = Open();
            var ip = node?["listenIp"]?.ToString();
            if (!string.IsNullOrWhiteSpace(ip))
                Upsert(conn, "server_config", "listen_ip", ip.Trim());
            if (int.TryParse(node?["listenPort"]?.ToString(), out var port) && port is >= 1 and <= 65535)
                Upsert(conn, "server_config", "listen_port", port.ToString());
        }
        catch
        {
        }
    }

    /// <summary>Admin'den kaydedilen adresi server.json'a yazar; diğer anahtarlar (hashrateApiKey, ethernetIp) korunur. Yazılamazsa hata fırlatır.</summary>
    private void WriteServerJson(string listenIp, int listenPort)
    {
        try
        {
            var node = (File.Exists(ServerJsonPath) ? JsonNode.Parse(File.ReadAllText(ServerJsonPath)) as JsonObject : null) ?? new JsonObject();
            node["listenIp"] = listenIp;
            node["listenPort"] = listenPort;
            File.WriteAllText(ServerJsonPath, node.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            throw new IOException("server.json yazılamadı: " + ex.Message, ex);
        }
    }

    /// <summary>İstemcinin yüklediği IP kayıtları (Core FilterDatabase.GetPendingUploadLogs) iplog tablosuna yazılır.</summary>
    public void InsertIpLogs(long computerId, IEnumerable<IpLogEntry> entries)
    {
        using var conn = Open();
        using var tx = conn.BeginTransaction();
        foreach (var e in entries)
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = """
                INSERT INTO iplog(computer_id, ts, local_ip, local_port, remote_ip, remote_port, protocol, pid, process_name,
                  bytes_up, bytes_down, action, reason, domain, url, match_type, mac_address, exit_ip)
                VALUES ($cid, $ts, $lip, $lp, $rip, $rp, $proto, $pid, $pn, $up, $down, $action, $reason, $domain, $url, $mt, $mac, $exit)
                """;
            cmd.Parameters.AddWithValue("$cid", computerId);
            cmd.Parameters.AddWithValue("$ts", e.Timestamp.ToUniversalTime().ToString("o"));
            cmd.Parameters.AddWithValue("$lip", e.LocalIp ?? "");
            cmd.Parameters.AddWithValue("$lp", e.LocalPort);
            cmd.Parameters.AddWithValue("$rip", e.RemoteIp ?? "");
            cmd.Parameters.AddWithValue("$rp", e.RemotePort);
            cmd.Parameters.AddWithValue("$proto", e.Protocol ?? "");
            cmd.Parameters.AddWithValue("$pid", e.ProcessId);
            cmd.Parameters.AddWithValue("$pn", (object?)e.ProcessName ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$up", e.BytesUp);
            cmd.Parameters.AddWithValue("$down", e.BytesDown);
            cmd.Parameters.AddWithValue("$action", e.Action ?? "");
            cmd.Parameters.AddWithValue("$reason", (object?)e.Reason ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$domain", (object?)e.Domain ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$url", (object?)e.Url ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$mt", (object?)e.MatchType ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$mac", (object?)e.MacAddress ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$exit", (object?)e.ExitIp ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }
}
