/*
 * Keeps a SQLite store for a web filter: site allow and block lists, weighted keywords, key/value
 * settings, a connection log with an upload flag, and a cache that maps domains to IPs. The
 * constructor creates the folder and runs the schema setup once, and every public method then
 * opens its own short-lived connection through Open, so no connection is shared between calls.
 * Domains written to the site tables and the DNS cache pass through NormalizeDomain first.
 * GetBlockedIps joins the DNS cache against the enabled block rules and keywords to turn them into
 * a set of IPs. GetPendingUploadLogs and MarkLogsUploaded are meant to be used as a pair around an
 * upload.
 */
using Microsoft.Data.Sqlite;

namespace MelroZo.WebFilter.Core.Data;

public sealed class FilterDatabase
{
    /// <summary>
    /// Built once in the constructor; ReadWriteCreate creates the file if it is absent, and Shared
    /// cache lets connections in this process share one page cache.
    /// </summary>
    private readonly string _connectionString;

    public FilterDatabase(string dbPath)
    {
        // The folder must exist before SQLite can create the file in it; CreateDirectory does
        // nothing if the folder is already there.
        Directory.CreateDirectory(Path.GetDirectoryName(dbPath)!);

        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared
        }.ToString();

        // Runs after the connection string is set, because Initialize calls Open, and Open reads
        // that string.
        Initialize();
    }

    public string ConnectionString => _connectionString;

    public SqliteConnection Open()
    {
        var conn = new SqliteConnection(_connectionString);
        conn.Open();

        using var pragma = conn.CreateCommand();
        pragma.CommandText =
"""
PRAGMA journal_mode=WAL;
PRAGMA synchronous=NORMAL;
PRAGMA busy_timeout=5000;
PRAGMA cache_size=-32768;
PRAGMA temp_store=MEMORY;
""";
        pragma.ExecuteNonQuery();

        return conn;
    }

    /// <summary>
    /// Every CREATE uses IF NOT EXISTS, so this is safe to repeat on each start. The EnsureColumn
    /// calls then add any iplog columns that an older iplog table lacks; CREATE does not change a
    /// table that already exists.
    /// </summary>
    private void Initialize()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText =
"""
CREATE TABLE IF NOT EXISTS allowed_sites (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    domain TEXT NOT NULL COLLATE NOCASE UNIQUE,
    enabled INTEGER NOT NULL DEFAULT 1
);
CREATE TABLE IF NOT EXISTS blocked_sites (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    domain TEXT NOT NULL COLLATE NOCASE UNIQUE,
    enabled INTEGER NOT NULL DEFAULT 1
);
CREATE TABLE IF NOT EXISTS blocked_keywords (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    keyword TEXT NOT NULL COLLATE NOCASE UNIQUE,
    weight INTEGER NOT NULL DEFAULT 1,
    enabled INTEGER NOT NULL DEFAULT 1
);
CREATE TABLE IF NOT EXISTS settings (
    key TEXT PRIMARY KEY,
    value TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS iplog (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    ts TEXT NOT NULL,
    local_ip TEXT NOT NULL,
    local_port INTEGER NOT NULL,
    remote_ip TEXT NOT NULL,
    remote_port INTEGER NOT NULL,
    protocol TEXT NOT NULL,
    pid INTEGER NOT NULL,
    process_name TEXT,
    bytes_up INTEGER NOT NULL DEFAULT 0,
    bytes_down INTEGER NOT NULL DEFAULT 0,
    action TEXT NOT NULL,
    reason TEXT,
    domain TEXT,
    url TEXT,
    match_type TEXT,
    mac_address TEXT,
    exit_ip TEXT,
    uploaded INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS idx_iplog_ts ON iplog(ts);
CREATE INDEX IF NOT EXISTS idx_iplog_uploaded ON iplog(uploaded);
CREATE TABLE IF NOT EXISTS dns_cache (
    domain TEXT NOT NULL COLLATE NOCASE,
    ip TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    PRIMARY KEY(domain, ip)
);
CREATE INDEX IF NOT EXISTS idx_dns_cache_ip ON dns_cache(ip);
""";
        cmd.ExecuteNonQuery();
        EnsureColumn(conn, "iplog", "domain", "TEXT");
        EnsureColumn(conn, "iplog", "url", "TEXT");
        EnsureColumn(conn, "iplog", "match_type", "TEXT");
        EnsureColumn(conn, "iplog", "mac_address", "TEXT");
        EnsureColumn(conn, "iplog", "exit_ip", "TEXT");
        EnsureColumn(conn, "iplog", "uploaded", "INTEGER DEFAULT 0");
        EnsureDefaultSettings(conn);
    }

    /// <summary>
    /// Reads the table's column list, where field 1 is the column name, and returns early if any
    /// name matches without regard to case. Otherwise it adds the column. Table, column and type
    /// are put straight into the SQL text, so callers pass fixed literals.
    /// </summary>
    private static void EnsureColumn(SqliteConnection conn, string table, string column, string type)
    {
        using var check = conn.CreateCommand();
        check.CommandText = $"PRAGMA table_info({table})";
        using var reader = check.ExecuteReader();
        while (reader.Read())
        {
            if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }

        // Finishes the read statement before the ALTER runs on the same connection.
        reader.Close();
        using var alter = conn.CreateCommand();
        alter.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {type}";
        alter.ExecuteNonQuery();
    }

    /// <summary>
    /// INSERT OR IGNORE adds only the keys that are missing, so values the user has saved are never
    /// overwritten. Keys that are absent from this dictionary are covered by the fallbacks in
    /// GetSettings.
    /// </summary>
    private static void EnsureDefaultSettings(SqliteConnection conn)
    {
        var defaults = new Dictionary<string, string>
        {
            ["keyword_threshold"] = "1",
            ["upload_limit_bps"] = "0",
            ["download_limit_bps"] = "0",
            ["log_retention_days"] = "30",
            ["block_quic_udp443"] = "1",
            ["engine_enabled"] = "1"
        };

        foreach (var (key, value) in defaults)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "INSERT OR IGNORE INTO settings(key, value) VALUES ($k, $v)";
            cmd.Parameters.AddWithValue("$k", key);
            cmd.Parameters.AddWithValue("$v", value);
            cmd.ExecuteNonQuery();
        }

        // Runs on every construction: a stored keyword_threshold of exactly '3' becomes '1', and
        // any other value is left alone.
        using var migrate = conn.CreateCommand();
        migrate.CommandText = "UPDATE settings SET value='1' WHERE key='keyword_threshold' AND value='3'";
        migrate.ExecuteNonQuery();
    }

    /// <summary>
    /// Keys are matched without regard to case. A key that is missing or that does not parse gets
    /// the fallback given here. For flags, any nonzero integer counts as true, and a value such as
    /// "yes" fails the parse, falls back to 1 and so reads as true.
    /// </summary>
    public AppSettings GetSettings()
    {
        using var conn = Open();
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT key, value FROM settings";
        using (var reader = cmd.ExecuteReader())
        {
            while (reader.Read())
            {
                map[reader.GetString(0)] = reader.GetString(1);
            }
        }

        return new AppSettings
        {
            KeywordThreshold = GetInt(map, "keyword_threshold", 1),
            UploadLimitBps = GetLong(map, "upload_limit_bps", 0),
            DownloadLimitBps = GetLong(map, "download_limit_bps", 0),
            LimitActivationSeconds = GetInt(map, "limit_activation_seconds", 20),
            LogRetentionDays = GetInt(map, "log_retention_days", 30),
            BlockQuicUdp443 = GetInt(map, "block_quic_udp443", 1) != 0,
            EngineEnabled = GetInt(map, "engine_enabled", 1) != 0,
            ContentFilterEnabled = GetInt(map, "content_filter_enabled", 1) != 0,
            KeywordBlockDefault = GetInt(map, "keyword_block_default", 1) != 0,
            ShowNotifications = GetInt(map, "show_notifications", 1) != 0
        };
    }

    /// <summary>
    /// Each Set runs as its own autocommitted statement, so if one fails partway, the keys written
    /// before it stay saved. A negative LimitActivationSeconds is stored as 0.
    /// </summary>
    public void SaveSettings(AppSettings s)
    {
        using var conn = Open();
        Set(conn, "keyword_threshold", s.KeywordThreshold.ToString());
        Set(conn, "upload_limit_bps", s.UploadLimitBps.ToString());
        Set(conn, "download_limit_bps", s.DownloadLimitBps.ToString());
        Set(conn, "limit_activation_seconds", Math.Max(0, s.LimitActivationSeconds).ToString());
        Set(conn, "log_retention_days", s.LogRetentionDays.ToString());
        Set(conn, "block_quic_udp443", s.BlockQuicUdp443 ? "1" : "0");
        Set(conn, "engine_enabled", s.EngineEnabled ? "1" : "0");
        Set(conn, "content_filter_enabled", s.ContentFilterEnabled ? "1" : "0");
        Set(conn, "keyword_block_default", s.KeywordBlockDefault ? "1" : "0");
        Set(conn, "show_notifications", s.ShowNotifications ? "1" : "0");
    }

    /// <summary>
    /// This is an upsert: a new key is inserted, and an existing key has only its value replaced.
    /// </summary>
    private static void Set(SqliteConnection conn, string key, string value)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "INSERT INTO settings(key, value) VALUES ($k, $v) ON CONFLICT(key) DO UPDATE SET value = excluded.value";
        cmd.Parameters.AddWithValue("$k", key);
        cmd.Parameters.AddWithValue("$v", value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// The table name can only be one of the two literals. Rows are sorted by domain under that
    /// column's NOCASE collation.
    /// </summary>
    public List<SiteRule> GetSites(bool allowed)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = $"SELECT id, domain, enabled FROM {(allowed ? "allowed_sites" : "blocked_sites")} ORDER BY domain";
        var result = new List<SiteRule>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            result.Add(new SiteRule
            {
                Id = reader.GetInt64(0),
                Domain = reader.GetString(1),
                Enabled = reader.GetInt32(2) != 0
            });
        }

        return result;
    }

    /// <summary>
    /// The domain is normalized before insert. Because the column is UNIQUE with NOCASE, a domain
    /// already in the table, in any letter case, is silently skipped and keeps its current enabled
    /// flag.
    /// </summary>
    public void AddSite(bool allowed, string domain)
    {
        domain = NormalizeDomain(domain);
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = allowed
            ? "INSERT OR IGNORE INTO allowed_sites(domain, enabled) VALUES ($d, 1)"
            : "INSERT OR IGNORE INTO blocked_sites(domain, enabled) VALUES ($d, 1)";
        cmd.Parameters.AddWithValue("$d", domain);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// An id that matches no row changes nothing and does not throw.
    /// </summary>
    public void DeleteSite(bool allowed, long id)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = allowed ? "DELETE FROM allowed_sites WHERE id = $id" : "DELETE FROM blocked_sites WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    public void SetSiteEnabled(bool allowed, long id, bool enabled)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = allowed
            ? "UPDATE allowed_sites SET enabled = $e WHERE id = $id"
            : "UPDATE blocked_sites SET enabled = $e WHERE id = $id";
        cmd.Parameters.AddWithValue("$e", enabled ? 1 : 0);
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    public List<KeywordRule> GetKeywords()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id, keyword, weight, enabled FROM blocked_keywords ORDER BY keyword";
        var result = new List<KeywordRule>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            result.Add(new KeywordRule
            {
                Id = reader.GetInt64(0),
                Keyword = reader.GetString(1),
                Weight = reader.GetInt32(2),
                Enabled = reader.GetInt32(3) != 0
            });
        }

        return result;
    }

    /// <summary>
    /// The keyword is trimmed and lowercased to match how the other methods store keywords. The
    /// weight is raised to at least 1, so 0 or -5 becomes 1. A duplicate keyword is ignored, and
    /// the existing row keeps its weight.
    /// </summary>
    public void AddKeyword(string keyword, int weight)
    {
        keyword = keyword.Trim().ToLowerInvariant();
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "INSERT OR IGNORE INTO blocked_keywords(keyword, weight, enabled) VALUES ($k, $w, 1)";
        cmd.Parameters.AddWithValue("$k", keyword);
        cmd.Parameters.AddWithValue("$w", Math.Max(1, weight));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// The delete and all the inserts share one transaction. If anything throws before Commit,
    /// disposing tx rolls the table back to its old contents. Every surviving row gets a new id and
    /// enabled = 1, so earlier disable flags are lost.
    /// </summary>
    public void ReplaceAllSites(bool allowed, IEnumerable<string> domains)
    {
        using var conn = Open();
        using var tx = conn.BeginTransaction();

        using (var del = conn.CreateCommand())
        {
            del.Transaction = tx;
            del.CommandText = allowed ? "DELETE FROM allowed_sites" : "DELETE FROM blocked_sites";
            del.ExecuteNonQuery();
        }

        foreach (var raw in domains)
        {
            var domain = NormalizeDomain(raw);
            if (domain.Length == 0)
            {
                continue;
            }

            using var ins = conn.CreateCommand();
            ins.Transaction = tx;
            ins.CommandText = allowed
                ? "INSERT OR IGNORE INTO allowed_sites(domain, enabled) VALUES ($d, 1)"
                : "INSERT OR IGNORE INTO blocked_sites(domain, enabled) VALUES ($d, 1)";
            ins.Parameters.AddWithValue("$d", domain);
            ins.ExecuteNonQuery();
        }

        tx.Commit();
    }

    public readonly record struct KeywordDtoLike(string Keyword, int Weight);

    /// <summary>
    /// Follows the same delete-then-insert transaction as ReplaceAllSites. A null keyword is
    /// treated as empty and skipped, a weight is raised to at least 1, and a repeated keyword keeps
    /// its first weight.
    /// </summary>
    public void ReplaceAllKeywords(IEnumerable<KeywordDtoLike> keywords)
    {
        using var conn = Open();
        using var tx = conn.BeginTransaction();

        using (var del = conn.CreateCommand())
        {
            del.Transaction = tx;
            del.CommandText = "DELETE FROM blocked_keywords";
            del.ExecuteNonQuery();
        }

        foreach (var kw in keywords)
        {
            var keyword = (kw.Keyword ?? "").Trim().ToLowerInvariant();
            if (keyword.Length == 0)
            {
                continue;
            }

            using var ins = conn.CreateCommand();
            ins.Transaction = tx;
            ins.CommandText = "INSERT OR IGNORE INTO blocked_keywords(keyword, weight, enabled) VALUES ($k, $w, 1)";
            ins.Parameters.AddWithValue("$k", keyword);
            ins.Parameters.AddWithValue("$w", Math.Max(1, kw.Weight));
            ins.ExecuteNonQuery();
        }

        tx.Commit();
    }

    public void DeleteKeyword(long id)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM blocked_keywords WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// All entries are written in one transaction, which gives one commit per batch instead of one
    /// per row. Timestamps are stored as UTC round-trip strings, which have a fixed width, so text
    /// order matches time order for PurgeOldLogs and the ts index.
    /// </summary>
    public void InsertIpLogs(IEnumerable<IpLogEntry> entries)
    {
        using var conn = Open();
        using var tx = conn.BeginTransaction();

        foreach (var e in entries)
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText =
"""
INSERT INTO iplog(ts, local_ip, local_port, remote_ip, remote_port, protocol, pid, process_name, bytes_up, bytes_down, action, reason, domain, url, match_type, mac_address, exit_ip, uploaded)
VALUES ($ts, $lip, $lp, $rip, $rp, $proto, $pid, $pn, $up, $down, $action, $reason, $domain, $url, $mt, $mac, $exit, $upl)
""";
            cmd.Parameters.AddWithValue("$ts", e.Timestamp.ToUniversalTime().ToString("o"));
            cmd.Parameters.AddWithValue("$lip", e.LocalIp);
            cmd.Parameters.AddWithValue("$lp", e.LocalPort);
            cmd.Parameters.AddWithValue("$rip", e.RemoteIp);
            cmd.Parameters.AddWithValue("$rp", e.RemotePort);
            cmd.Parameters.AddWithValue("$proto", e.Protocol);
            cmd.Parameters.AddWithValue("$pid", e.ProcessId);
            // Optional fields become DBNull so that the database stores SQL NULL, which ReadLogs
            // maps back to null.
            cmd.Parameters.AddWithValue("$pn", (object?)e.ProcessName ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$up", e.BytesUp);
            cmd.Parameters.AddWithValue("$down", e.BytesDown);
            cmd.Parameters.AddWithValue("$action", e.Action);
            cmd.Parameters.AddWithValue("$reason", (object?)e.Reason ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$domain", (object?)e.Domain ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$url", (object?)e.Url ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$mt", (object?)e.MatchType ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$mac", (object?)e.MacAddress ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$exit", (object?)e.ExitIp ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$upl", e.Uploaded ? 1 : 0);
            cmd.ExecuteNonQuery();
        }

        tx.Commit();
    }

    /// <summary>
    /// Returns at most limit rows that have not been uploaded. Blocks come first, then limits, then
    /// allows, and the oldest id comes first within each group; rows with any other action are
    /// never returned. With limit 80 and 100 pending blocks, only blocks are returned, and the next
    /// call moves on only after MarkLogsUploaded flags these ones.
    /// </summary>
    public List<IpLogEntry> GetPendingUploadLogs(int limit = 80)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText =
"""
SELECT id, ts, local_ip, local_port, remote_ip, remote_port, protocol, pid, process_name, bytes_up, bytes_down, action, reason, domain, url, match_type, mac_address, exit_ip
FROM iplog
WHERE IFNULL(uploaded, 0) = 0
  AND action IN ('block','limit','allow')
ORDER BY CASE action WHEN 'block' THEN 0 WHEN 'limit' THEN 1 ELSE 2 END, id ASC
LIMIT $limit
""";
        cmd.Parameters.AddWithValue("$limit", limit);
        return ReadLogs(cmd);
    }

    /// <summary>
    /// All flags are set in one transaction, so the batch is marked either completely or not at
    /// all; ids that match no row are ignored.
    /// </summary>
    public void MarkLogsUploaded(IEnumerable<long> ids)
    {
        using var conn = Open();
        using var tx = conn.BeginTransaction();
        foreach (var id in ids)
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "UPDATE iplog SET uploaded = 1 WHERE id = $id";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }

        tx.Commit();
    }

    /// <summary>
    /// Returns the newest rows first, ordered by id and not by ts.
    /// </summary>
    public List<IpLogEntry> GetRecentLogs(int limit = 200)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText =
"""
SELECT id, ts, local_ip, local_port, remote_ip, remote_port, protocol, pid, process_name, bytes_up, bytes_down, action, reason, domain, url, match_type, mac_address, exit_ip
FROM iplog ORDER BY id DESC LIMIT $limit
""";
        cmd.Parameters.AddWithValue("$limit", limit);
        return ReadLogs(cmd);
    }

    /// <summary>
    /// The field positions here must match the SELECT column order used by both callers. Uploaded
    /// is not selected, so it keeps its default on the returned entries. RoundtripKind keeps the
    /// "Z" suffix written by InsertIpLogs, so Timestamp comes back with Kind Utc.
    /// </summary>
    private static List<IpLogEntry> ReadLogs(SqliteCommand cmd)
    {
        var result = new List<IpLogEntry>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            result.Add(new IpLogEntry
            {
                Id = reader.GetInt64(0),
                Timestamp = DateTime.Parse(reader.GetString(1), null, System.Globalization.DateTimeStyles.RoundtripKind),
                LocalIp = reader.GetString(2),
                LocalPort = reader.GetInt32(3),
                RemoteIp = reader.GetString(4),
                RemotePort = reader.GetInt32(5),
                Protocol = reader.GetString(6),
                ProcessId = reader.GetInt32(7),
                ProcessName = reader.IsDBNull(8) ? null : reader.GetString(8),
                BytesUp = reader.GetInt64(9),
                BytesDown = reader.GetInt64(10),
                Action = reader.GetString(11),
                Reason = reader.IsDBNull(12) ? null : reader.GetString(12),
                Domain = reader.IsDBNull(13) ? null : reader.GetString(13),
                Url = reader.IsDBNull(14) ? null : reader.GetString(14),
                MatchType = reader.IsDBNull(15) ? null : reader.GetString(15),
                MacAddress = reader.IsDBNull(16) ? null : reader.GetString(16),
                ExitIp = reader.IsDBNull(17) ? null : reader.GetString(17)
            });
        }

        return result;
    }

    public void UpsertDnsCache(string domain, string ip)
    {
        // Sends one pair through the batch path, so single writes follow the same normalization
        // and skip rules.
        UpsertDnsCacheBatch([(domain, ip)]);
    }

    /// <summary>
    /// DNS cevaplarını tek transaction ile yazar (çok SQLite commit / lock yarışını azaltır).
    /// </summary>
    public void UpsertDnsCacheBatch(IReadOnlyList<(string domain, string ip)> items)
    {
        // An empty batch returns before opening a connection or starting a transaction.
        if (items.Count == 0)
        {
            return;
        }

        using var conn = Open();
        using var tx = conn.BeginTransaction();
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText =
"""
INSERT INTO dns_cache(domain, ip, updated_at) VALUES ($d, $ip, $ts)
ON CONFLICT(domain, ip) DO UPDATE SET updated_at = excluded.updated_at
""";
        // One command with reusable parameters is prepared once and run for each item; only the
        // parameter values change inside the loop.
        var pd = cmd.Parameters.Add("$d", SqliteType.Text);
        var pip = cmd.Parameters.Add("$ip", SqliteType.Text);
        var pts = cmd.Parameters.Add("$ts", SqliteType.Text);
        // Every item in the batch gets the same timestamp. A pair that is already cached only has
        // updated_at refreshed, so repeating a pair does not add rows.
        var nowTs = DateTime.UtcNow.ToString("o");

        foreach (var (domainRaw, ip) in items)
        {
            var d = NormalizeDomain(domainRaw);
            // Items whose domain normalizes to blank, or whose ip is blank, are skipped instead of
            // being stored.
            if (string.IsNullOrWhiteSpace(d) || string.IsNullOrWhiteSpace(ip))
            {
                continue;
            }

            pd.Value = d;
            pip.Value = ip;
            pts.Value = nowTs;
            cmd.ExecuteNonQuery();
        }

        tx.Commit();
    }

    /// <summary>
    /// When several domains share the IP, the one refreshed most recently wins. ExecuteScalar
    /// yields null when there is no row, so an unknown IP returns null.
    /// </summary>
    public string? GetDomainByIp(string ip)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText =
"""
SELECT domain FROM dns_cache
WHERE ip = $ip
ORDER BY updated_at DESC LIMIT 1
""";
        cmd.Parameters.AddWithValue("$ip", ip);
        return cmd.ExecuteScalar() as string;
    }

    public List<(string Domain, string Ip)> GetRecentDnsCache(int limit = 4000)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText =
"""
SELECT domain, ip FROM dns_cache
ORDER BY updated_at DESC
LIMIT $lim
""";
        // The limit is clamped to between 1 and 20000: 0 becomes 1, and 50000 becomes 20000.
        cmd.Parameters.AddWithValue("$lim", Math.Clamp(limit, 1, 20000));
        var result = new List<(string Domain, string Ip)>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            result.Add((reader.GetString(0), reader.GetString(1)));
        }

        return result;
    }

    /// <summary>
    /// An IP is included if any domain cached for it matches an enabled block rule or contains an
    /// enabled keyword. For the rule "example.com", "example.com" matches by equality under NOCASE,
    /// and "cdn.example.com" matches through LIKE '%.example.com'. A rule "*.example.com" is
    /// stripped to "example.com" for the LIKE test. For the keywords, instr on lowercased text
    /// matches the keyword anywhere in the domain.
    /// </summary>
    public HashSet<string> GetBlockedIps()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText =
"""
SELECT DISTINCT c.ip
FROM dns_cache c
WHERE EXISTS (
    SELECT 1 FROM blocked_sites b
    WHERE b.enabled = 1 AND (
        c.domain = b.domain OR
        c.domain LIKE '%.' || REPLACE(REPLACE(b.domain, '*.', ''), '*', '')
    )
)
OR EXISTS (
    SELECT 1 FROM blocked_keywords k
    WHERE k.enabled = 1 AND instr(lower(c.domain), lower(k.keyword)) > 0
)
""";
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            set.Add(reader.GetString(0));
        }

        return set;
    }

    /// <summary>
    /// Deletes by comparing ts as text against a cutoff in the same UTC round-trip format. For
    /// example, retentionDays 30 removes rows older than 30 days, and 0 removes every row written
    /// before now.
    /// </summary>
    public void PurgeOldLogs(int retentionDays)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM iplog WHERE ts < $cut";
        cmd.Parameters.AddWithValue("$cut", DateTime.UtcNow.AddDays(-retentionDays).ToString("o"));
        cmd.ExecuteNonQuery();
    }

    public static string NormalizeDomain(string domain)
    {
        domain = domain.Trim().ToLowerInvariant();

        if (domain.StartsWith("http://", StringComparison.Ordinal))
        {
            domain = domain[7..];
        }

        if (domain.StartsWith("https://", StringComparison.Ordinal))
        {
            domain = domain[8..];
        }

        var slash = domain.IndexOf('/');
        if (slash >= 0)
        {
            domain = domain[..slash];
        }

        domain = domain.TrimEnd('.');

        if (domain.StartsWith("www.", StringComparison.Ordinal))
        {
            domain = domain[4..];
        }

        return domain;
    }

    /// <summary>
    /// Returns the fallback both when the key is missing and when its stored text is not a valid
    /// int.
    /// </summary>
    private static int GetInt(Dictionary<string, string> map, string key, int fallback)
    {
        return map.TryGetValue(key, out var value) && int.TryParse(value, out var parsed) ? parsed : fallback;
    }

    private static long GetLong(Dictionary<string, string> map, string key, long fallback)
    {
        return map.TryGetValue(key, out var value) && long.TryParse(value, out var parsed) ? parsed : fallback;
    }
}
