/*
 * Manages the server's SQLite store. The constructor prepares the data folder, builds one
 * connection string and runs Initialize, which creates or extends the schema, seeds defaults and
 * runs one-time migrations, before ImportServerJson is called. Every public method opens its own
 * short-lived connection through Open, uses it and disposes it, so the connection string is the
 * only shared state. Settings live as text key/value rows in the settings and server_config
 * tables, read and written through Get, Upsert and SetIgnore. A policy_version counter is bumped
 * when filtering data changes, each computer has one pending_command slot, and stored passwords
 * are upgraded to the PBKDF2 format when a legacy hash verifies.
 */
using System.Data.Common;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using MelroZo.WebFilter.Contracts;

namespace MelroZo.WebFilter.Server.Data;

public sealed partial class ServerDatabase
{
    /// <summary>
    /// Connection string built once in the constructor; each Open call creates a new connection
    /// from it with shared cache mode.
    /// </summary>
    private readonly string _cs;

    public const int OnlineTimeoutSeconds = 8;
    public const int ExtensionOnlineSeconds = 150;
    private const string DefaultBlockedExtensionsRaw = ".exe,.msi,.zip,.rar,.7z";
    /// <summary>
    /// 20L * 1024 * 1024 = 20,971,520 bytes, typed as long.
    /// </summary>
    public const long IpLogCsvMaxBytes = 20L * 1024 * 1024;

    /// <summary>Sunucu veri klasörü (server.db'nin klasörü; license.json, blocklists, server.json burada).</summary>
    public string DataDir { get; }

    /// <summary>
    /// Order matters: the folder must exist and read-only flags must be cleared before SQLite opens
    /// the file, and Initialize must build the tables before ImportServerJson runs against them.
    /// </summary>
    public ServerDatabase(string dbPath)
    {
        // The full path resolves a relative dbPath against the working directory first, so DataDir
        // is always absolute.
        DataDir = Path.GetDirectoryName(Path.GetFullPath(dbPath))!;
        Directory.CreateDirectory(DataDir);
        // A read-only flag on the database or its WAL sidecars would block writes even though the
        // mode is ReadWriteCreate.
        TryClearReadOnly(dbPath);
        _cs = new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared
        }.ToString();
        Initialize();
        ImportServerJson();
    }

    /// <summary>
    /// Resolves the IP log export folder in three steps and returns the first that works:
    /// serverRoot from install-path.json, then the folder above the application directory, then a
    /// folder under CommonApplicationData.
    /// </summary>
    public static string DefaultIpLogExportPath()
    {
        try
        {
            var installFile = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "MelroZoWebFiltre", "install-path.json");
            if (File.Exists(installFile))
            {
                // A missing file, malformed JSON or a serverRoot that is not a string throws and
                // is swallowed, so control falls through to the next step.
                using var doc = JsonDocument.Parse(File.ReadAllText(installFile));
                if (doc.RootElement.TryGetProperty("serverRoot", out var rootElement))
                {
                    var root = rootElement.GetString();
                    // Blank roots are skipped; otherwise the root is trimmed, so " D:\Srv " yields
                    // "D:\Srv\IpLogs".
                    if (!string.IsNullOrWhiteSpace(root))
                        return Path.Combine(root.Trim(), "IpLogs");
                }
            }
        }
        catch
        {
        }

        try
        {
            // BaseDirectory ends with a separator, so for "C:\App\bin\" GetFullPath normalises
            // "C:\App\bin\.." to "C:\App" and the result is "C:\App\IpLogs".
            var parent = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, ".."));
            if (!string.IsNullOrWhiteSpace(parent))
                return Path.Combine(parent, "IpLogs");
        }
        catch
        {
        }

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "MelroZoWebFiltre", "IpLogs");
    }

    private static void TryClearReadOnly(string dbPath)
    {
        try
        {
            // The -wal and -shm files are the sidecars SQLite creates in WAL journal mode, and
            // each needs to be writable.
            foreach (var path in new[] { dbPath, dbPath + "-wal", dbPath + "-shm" })
            {
                // Failures are ignored, so opening proceeds and any real permission problem
                // surfaces from SQLite instead.
                if (!File.Exists(path)) continue;
                var attributes = File.GetAttributes(path);
                if (attributes.HasFlag(FileAttributes.ReadOnly))
                    File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns an already open connection that the caller owns and must dispose; every query in
    /// this class goes through here.
    /// </summary>
    public SqliteConnection Open()
    {
        var conn = new SqliteConnection(_cs);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"PRAGMA journal_mode=WAL;
PRAGMA synchronous=NORMAL;
PRAGMA busy_timeout=8000;
PRAGMA cache_size=-65536;
PRAGMA temp_store=MEMORY;
PRAGMA mmap_size=268435456;";
        cmd.ExecuteNonQuery();
        return conn;
    }

    /// <summary>
    /// Idempotent on every start: CREATE IF NOT EXISTS leaves existing tables alone, so columns
    /// added later must go through EnsureColumn to reach databases made with the older schema.
    /// </summary>
    private void Initialize()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // The NOCASE collation on the UNIQUE domain and keyword columns makes "Example.com" and
        // "example.com" collide as duplicates.
        cmd.CommandText = @"CREATE TABLE IF NOT EXISTS computers (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    display_name TEXT NOT NULL,
    hostname TEXT NOT NULL,
    ip_address TEXT,
    machine_guid TEXT NOT NULL UNIQUE,
    agent_token TEXT NOT NULL,
    last_seen TEXT,
    filter_enabled INTEGER NOT NULL DEFAULT 1,
    filter_running INTEGER NOT NULL DEFAULT 0,
    notes TEXT,
    os_version TEXT,
    agent_version TEXT,
    applied_policy_version INTEGER
);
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
CREATE TABLE IF NOT EXISTS title_keywords (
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
    computer_id INTEGER,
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
    reason TEXT
);
CREATE INDEX IF NOT EXISTS idx_iplog_ts ON iplog(ts);
CREATE INDEX IF NOT EXISTS idx_iplog_computer_id ON iplog(computer_id);
CREATE TABLE IF NOT EXISTS server_config (
    key TEXT PRIMARY KEY,
    value TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS usage_daily (
    computer_id INTEGER NOT NULL,
    day TEXT NOT NULL,
    upload_bytes INTEGER NOT NULL DEFAULT 0,
    download_bytes INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY (computer_id, day)
);
CREATE INDEX IF NOT EXISTS idx_usage_daily_day ON usage_daily(day);";
        cmd.ExecuteNonQuery();

        // These run after the CREATE statements because ALTER TABLE needs the tables to exist.
        EnsureColumn(conn, "computers", "pending_command", "TEXT");
        EnsureColumn(conn, "computers", "mac_address", "TEXT");
        EnsureColumn(conn, "computers", "exit_ip", "TEXT");
        EnsureColumn(conn, "computers", "exit_ip_v6", "TEXT");
        EnsureColumn(conn, "computers", "filter_healthy", "INTEGER DEFAULT 0");
        EnsureColumn(conn, "computers", "filter_status", "TEXT");
        EnsureColumn(conn, "computers", "upload_bps", "INTEGER DEFAULT 0");
        EnsureColumn(conn, "computers", "download_bps", "INTEGER DEFAULT 0");
        EnsureColumn(conn, "computers", "removed", "INTEGER DEFAULT 0");
        EnsureColumn(conn, "computers", "session_up_report", "INTEGER DEFAULT 0");
        EnsureColumn(conn, "computers", "session_down_report", "INTEGER DEFAULT 0");
        EnsureColumn(conn, "computers", "hw_cpu", "TEXT");
        EnsureColumn(conn, "computers", "hw_motherboard", "TEXT");
        EnsureColumn(conn, "computers", "hw_os", "TEXT");
        EnsureColumn(conn, "computers", "hw_gpu", "TEXT");
        EnsureColumn(conn, "computers", "hw_gpu_mem", "TEXT");
        EnsureColumn(conn, "computers", "hw_ram", "TEXT");
        EnsureColumn(conn, "computers", "hw_disk", "TEXT");
        EnsureColumn(conn, "computers", "hw_boot", "TEXT");
        EnsureColumn(conn, "computers", "hw_secure_boot", "TEXT");
        EnsureColumn(conn, "computers", "hw_tpm", "TEXT");
        EnsureColumn(conn, "computers", "hw_hvci", "TEXT");
        EnsureColumn(conn, "computers", "hw_dma", "TEXT");
        EnsureColumn(conn, "computers", "hw_virt", "TEXT");
        EnsureColumn(conn, "computers", "hw_net_speed", "TEXT");
        EnsureColumn(conn, "computers", "hw_net_mbps", "INTEGER DEFAULT 0");
        // SQLite only accepts a NOT NULL column added by ALTER when it has a non-null default,
        // which is why DEFAULT 0 is part of the type.
        EnsureColumn(conn, "computers", "packet_engine_enabled", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(conn, "computers", "age_group_block_min", "INTEGER");
        EnsureColumn(conn, "computers", "extension_last_seen", "TEXT");
        EnsureColumn(conn, "computers", "cpu_temp", "REAL");
        EnsureColumn(conn, "computers", "gpu_temp", "REAL");
        EnsureColumn(conn, "computers", "gpu_mem_temp", "REAL");
        EnsureColumn(conn, "computers", "mb_temp", "REAL");
        EnsureColumn(conn, "computers", "temps_utc", "TEXT");
        EnsureColumn(conn, "computers", "cpu_temp_source", "TEXT");
        EnsureColumn(conn, "computers", "gpu_temp_source", "TEXT");
        EnsureColumn(conn, "computers", "gpu_power_w", "REAL");
        EnsureTemperatureTables(conn);
        EnsureMiningTables(conn);
        EnsureColumn(conn, "iplog", "domain", "TEXT");
        EnsureColumn(conn, "iplog", "url", "TEXT");
        EnsureColumn(conn, "iplog", "match_type", "TEXT");
        EnsureColumn(conn, "iplog", "mac_address", "TEXT");
        EnsureColumn(conn, "iplog", "exit_ip", "TEXT");
        EnsureColumn(conn, "iplog", "exit_ip_v6", "TEXT");
        // EnsureDefaults must come last, because its migrations update
        // computers.packet_engine_enabled and read the iplog-related settings.
        EnsureDefaults(conn);
    }

    /// <summary>
    /// Holds raw per-computer readings indexed by computer and time, and per-computer daily
    /// aggregates keyed by (computer_id, day), so one row exists per computer per day.
    /// </summary>
    private static void EnsureTemperatureTables(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"CREATE TABLE IF NOT EXISTS temperature_samples (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    computer_id INTEGER NOT NULL,
    utc TEXT NOT NULL,
    cpu REAL,
    gpu REAL,
    gpu_mem REAL,
    mb REAL
);
CREATE INDEX IF NOT EXISTS idx_temp_samples_pc_utc ON temperature_samples(computer_id, utc);
CREATE INDEX IF NOT EXISTS idx_temp_samples_utc ON temperature_samples(utc);
CREATE TABLE IF NOT EXISTS temperature_daily (
    computer_id INTEGER NOT NULL,
    day TEXT NOT NULL,
    max_cpu REAL,
    max_gpu REAL,
    max_vram REAL,
    max_mb REAL,
    avg_cpu REAL,
    sample_count INTEGER NOT NULL DEFAULT 0,
    minutes_warn INTEGER NOT NULL DEFAULT 0,
    minutes_crit INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY (computer_id, day)
);";
        cmd.ExecuteNonQuery();
    }

    private static void EnsureColumn(SqliteConnection conn, string table, string column, string type)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "PRAGMA table_info(" + table + ")";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase))
                return;
        }
        reader.Close();

        using var alter = conn.CreateCommand();
        // Table, column and type are spliced into SQL text, so callers must pass only fixed
        // identifiers.
        alter.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {type}";
        alter.ExecuteNonQuery();
    }

    /// <summary>
    /// Seeds missing settings, then runs one-time migrations, each guarded by a marker key. The
    /// marker is written before the work, so each migration runs at most once per database even if
    /// its body fails.
    /// </summary>
    private static void EnsureDefaults(SqliteConnection conn)
    {
        var defaults = new Dictionary<string, string>
        {
            ["keyword_threshold"] = "1",
            ["upload_limit_bps"] = "0",
            ["download_limit_bps"] = "0",
            ["log_retention_days"] = "730",
            ["block_quic_udp443"] = "1",
            ["engine_enabled"] = "1",
            ["packet_engine_enabled"] = "0",
            ["content_filter_enabled"] = "1",
            ["keyword_block_default"] = "1",
            ["show_notifications"] = "1",
            ["hardware_alerts_enabled"] = "1",
            ["speed_limit_mbps"] = "0",
            ["limit_activation_seconds"] = "0",
            ["client_password_hash"] = "",
            ["iplog_auto_export"] = "1",
            ["iplog_export_hour"] = "22",
            ["iplog_export_minute"] = "0",
            ["iplog_export_path"] = DefaultIpLogExportPath(),
            ["iplog_last_exported_id"] = "0",
            ["policy_version"] = "1",
            ["blocklist_social_enabled"] = "0",
            ["blocklist_gambling_enabled"] = "0",
            ["blocklist_social_version"] = "",
            ["blocklist_social_count"] = "0",
            ["blocklist_social_updated_utc"] = "",
            ["browser_family_filter"] = "1",
            ["dns_lock_enabled"] = "1",
            ["ipv6_disabled"] = "0",
            ["dns_preset"] = "cloudflare_family",
            ["dns_primary"] = "1.1.1.3",
            ["dns_secondary"] = "1.0.0.3"
        };
        // INSERT OR IGNORE keeps any value already stored, so an administrator's changes survive
        // restarts and only missing keys get defaults.
        foreach (var (key, value) in defaults)
            SetIgnore(conn, "settings", key, value);

        using (var cmd = conn.CreateCommand())
        {
            // Runs on every start, but only rewrites the exact value "3"; any other threshold is
            // left as set.
            cmd.CommandText = "UPDATE settings SET value='1' WHERE key='keyword_threshold' AND value='3'";
            cmd.ExecuteNonQuery();
        }

        if (Get(conn, "settings", "migration_url_keyword_v2", "") != "1")
        {
            // This migration only bumps the policy version, so agents see a new version number.
            Upsert(conn, "settings", "migration_url_keyword_v2", "1");
            IncrementPolicyVersion(conn);
        }

        if (Get(conn, "settings", "migration_iplog_2y_v1", "") != "1")
        {
            Upsert(conn, "settings", "migration_iplog_2y_v1", "1");
            Upsert(conn, "settings", "iplog_auto_export", "1");
            // Retention is raised to at least 730 days: a stored "30" becomes "730", "1000" stays,
            // and a non-numeric value is left untouched.
            if (int.TryParse(Get(conn, "settings", "log_retention_days", "30"), out var days) && days < 730)
                Upsert(conn, "settings", "log_retention_days", "730");
            // The export cursor is only inserted when missing; an existing last-exported id is
            // kept.
            SetIgnore(conn, "settings", "iplog_last_exported_id", "0");
        }

        if (Get(conn, "settings", "migration_iplog_path_v2", "") != "1")
        {
            Upsert(conn, "settings", "migration_iplog_path_v2", "1");
            var path = Get(conn, "settings", "iplog_export_path", "");
            // The export path is reset to the computed default when it is blank or begins with the
            // fixed drive-C folder prefix; any other custom path is kept.
            if (string.IsNullOrWhiteSpace(path)
                || path.Equals(@"C:\MelroZoWebFiltre\IpLogs", StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(@"C:\MelroZoWebFiltre", StringComparison.OrdinalIgnoreCase))
            {
                Upsert(conn, "settings", "iplog_export_path", DefaultIpLogExportPath());
            }
        }

        if (Get(conn, "settings", "migration_blocklist_porn_v1", "") != "1")
        {
            Upsert(conn, "settings", "migration_blocklist_porn_v1", "1");
            // Clears the stored social blocklist version, count and update time and bumps the
            // policy version.
            Upsert(conn, "settings", "blocklist_social_version", "");
            Upsert(conn, "settings", "blocklist_social_count", "0");
            Upsert(conn, "settings", "blocklist_social_updated_utc", "");
            IncrementPolicyVersion(conn);
        }

        if (Get(conn, "settings", "migration_default_porn_kw_v1", "") != "1")
        {
            Upsert(conn, "settings", "migration_default_porn_kw_v1", "1");
            // v1 inserts the keywords with weight 2, but INSERT OR IGNORE leaves existing rows and
            // their weights alone; v2 below then forces weight 2 onto those existing rows.
            SeedDefaultKeyword(conn, "blocked_keywords", "porn", 2);
            SeedDefaultKeyword(conn, "blocked_keywords", "porno", 2);
            SeedDefaultKeyword(conn, "title_keywords", "porn", 2);
            SeedDefaultKeyword(conn, "title_keywords", "porno", 2);
            IncrementPolicyVersion(conn);
        }

        if (Get(conn, "settings", "migration_default_porn_kw_v2", "") != "1")
        {
            Upsert(conn, "settings", "migration_default_porn_kw_v2", "1");
            SetDefaultKeywordWeight(conn, "blocked_keywords", "porn", 2);
            SetDefaultKeywordWeight(conn, "blocked_keywords", "porno", 2);
            SetDefaultKeywordWeight(conn, "title_keywords", "porn", 2);
            SetDefaultKeywordWeight(conn, "title_keywords", "porno", 2);
            IncrementPolicyVersion(conn);
        }

        if (Get(conn, "settings", "migration_nic_speed_v1", "") != "1")
        {
            Upsert(conn, "settings", "migration_nic_speed_v1", "1");
            Upsert(conn, "settings", "packet_engine_enabled", "0");
            using (var cmd = conn.CreateCommand())
            {
                // Switches the packet engine off for every computer not marked removed, with
                // COALESCE treating a NULL removed flag as 0, matching the global setting set just
                // above.
                cmd.CommandText = "UPDATE computers SET packet_engine_enabled=0 WHERE COALESCE(removed,0)=0";
                cmd.ExecuteNonQuery();
            }
            IncrementPolicyVersion(conn);
        }

        if (Get(conn, "settings", "migration_dedupe_computers_v1", "") != "1")
        {
            Upsert(conn, "settings", "migration_dedupe_computers_v1", "1");
            // Dedupe errors are swallowed and, with the marker already saved, the dedupe is not
            // retried on later starts.
            try
            {
                DedupeComputersInternal(conn);
            }
            catch
            {
            }
        }

        // Server listen defaults go into server_config, not settings, and like the settings above
        // are only inserted when missing.
        var serverDefaults = new Dictionary<string, string>
        {
            ["listen_ip"] = "0.0.0.0",
            ["listen_port"] = "33333"
        };
        foreach (var (key, value) in serverDefaults)
            SetIgnore(conn, "server_config", key, value);
    }

    /// <summary>
    /// Inserts a key/value row only if the key is absent. The table name is spliced into the SQL,
    /// and the key column must be unique, which holds for the settings and server_config tables.
    /// </summary>
    private static void SetIgnore(SqliteConnection conn, string table, string key, string value)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "INSERT OR IGNORE INTO " + table + "(key, value) VALUES ($k, $v)";
        cmd.Parameters.AddWithValue("$k", key);
        cmd.Parameters.AddWithValue("$v", value);
        cmd.ExecuteNonQuery();
    }

    private static void Upsert(SqliteConnection conn, string table, string key, string value)
    {
        using var cmd = conn.CreateCommand();
        // ON CONFLICT(key) depends on key being the primary key; an existing row has its value
        // replaced, otherwise a new row is inserted.
        cmd.CommandText = "INSERT INTO " + table + "(key, value) VALUES ($k, $v) ON CONFLICT(key) DO UPDATE SET value = excluded.value";
        cmd.Parameters.AddWithValue("$k", key);
        cmd.Parameters.AddWithValue("$v", value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Keywords are trimmed and lower-cased before insert, and the weight is clamped to at least 1,
    /// so weight 0 is stored as 1; an existing keyword is not touched.
    /// </summary>
    private static void SeedDefaultKeyword(SqliteConnection conn, string table, string keyword, int weight)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "INSERT OR IGNORE INTO " + table + "(keyword, weight, enabled) VALUES ($k, $w, 1)";
        cmd.Parameters.AddWithValue("$k", keyword.Trim().ToLowerInvariant());
        cmd.Parameters.AddWithValue("$w", Math.Max(1, weight));
        cmd.ExecuteNonQuery();
    }

    private static void SetDefaultKeywordWeight(SqliteConnection conn, string table, string keyword, int weight)
    {
        using var cmd = conn.CreateCommand();
        // The keyword column is declared COLLATE NOCASE, so this match is case-insensitive; when
        // no row matches, nothing is inserted.
        cmd.CommandText = "UPDATE " + table + " SET weight = $w WHERE keyword = $k";
        cmd.Parameters.AddWithValue("$k", keyword.Trim().ToLowerInvariant());
        cmd.Parameters.AddWithValue("$w", Math.Max(1, weight));
        cmd.ExecuteNonQuery();
    }

    private static string Get(SqliteConnection conn, string table, string key, string fallback)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT value FROM " + table + " WHERE key = $k";
        cmd.Parameters.AddWithValue("$k", key);
        // ExecuteScalar gives null when no row matches, and `as string` also maps a non-text value
        // to null, so both cases return the fallback.
        return cmd.ExecuteScalar() as string ?? fallback;
    }

    public ServerConfigDto GetServerConfig()
    {
        using var conn = Open();
        var listenIp = Get(conn, "server_config", "listen_ip", "0.0.0.0");
        // int.Parse throws if the stored port is not numeric; the fallback only applies when the
        // row is missing.
        var port = int.Parse(Get(conn, "server_config", "listen_port", "33333"));
        var adminHash = Get(conn, "server_config", "admin_password_hash", "");
        return new ServerConfigDto
        {
            ListenIp = listenIp,
            ListenPort = port,
            HasAdminPassword = !string.IsNullOrEmpty(adminHash),
            PublicUrlHint = $"http://{SuggestLanIp()}:{port}"
        };
    }

    /// <summary>
    /// Writes the database first and then WriteServerJson, so both stores get the same ip and port;
    /// no validation happens here.
    /// </summary>
    public void SaveServerConfig(string listenIp, int listenPort)
    {
        using var conn = Open();
        Upsert(conn, "server_config", "listen_ip", listenIp);
        Upsert(conn, "server_config", "listen_port", listenPort.ToString());
        WriteServerJson(listenIp, listenPort);
    }

    public bool HasAdminPassword()
    {
        using var conn = Open();
        return !string.IsNullOrEmpty(Get(conn, "server_config", "admin_password_hash", ""));
    }

    /// <summary>
    /// Generates a fresh random 16-byte salt (32 hex characters) on every call and stores the salt
    /// and the PBKDF2 string as separate server_config rows.
    /// </summary>
    public void SetAdminPassword(string password)
    {
        using var conn = Open();
        var salt = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
        var key = HashPasswordPbkdf2(password, salt);
        Upsert(conn, "server_config", "admin_password_salt", salt);
        Upsert(conn, "server_config", "admin_password_hash", key);
    }

    /// <summary>
    /// Returns false for an empty password or a missing salt or hash. PBKDF2-format hashes are
    /// checked directly; otherwise the legacy SHA-256 of "salt:password" is compared, and on a
    /// match the password is rehashed with a new salt.
    /// </summary>
    public bool VerifyAdminPassword(string password)
    {
        if (string.IsNullOrEmpty(password)) return false;
        using var conn = Open();
        var salt = Get(conn, "server_config", "admin_password_salt", "");
        var hash = Get(conn, "server_config", "admin_password_hash", "");
        if (string.IsNullOrEmpty(salt) || string.IsNullOrEmpty(hash)) return false;
        if (IsPbkdf2Hash(hash)) return VerifyPbkdf2(hash, password);
        if (!string.Equals(hash, LegacyHashPassword(password, salt), StringComparison.OrdinalIgnoreCase)) return false;
        SetAdminPassword(password); // eski tek SHA-256 kaydı PBKDF2 biçimine yükseltilir
        return true;
    }

    /// <summary>
    /// Same flow as the admin check, except the client hash sits in settings with no separate salt
    /// row, and the legacy comparison uses the one-argument LegacyHashPassword.
    /// </summary>
    public bool VerifyClientPassword(string password)
    {
        if (string.IsNullOrEmpty(password)) return false;
        using var conn = Open();
        var stored = Get(conn, "settings", "client_password_hash", "");
        if (string.IsNullOrEmpty(stored)) return false;
        if (IsPbkdf2Hash(stored)) return VerifyPbkdf2(stored, password);
        if (!string.Equals(stored, LegacyHashPassword(password), StringComparison.OrdinalIgnoreCase)) return false;
        Upsert(conn, "settings", "client_password_hash", HashPassword(password)); // eski tuzsuz kayıt yükseltilir
        return true;
    }

    public bool HasClientPassword()
    {
        using var conn = Open();
        return !string.IsNullOrEmpty(Get(conn, "settings", "client_password_hash", ""));
    }

    /// <summary>
    /// Prefix encoding the algorithm and iteration count. If either is changed, existing stored
    /// strings no longer pass IsPbkdf2Hash and fall to the legacy path.
    /// </summary>
    private const string Pbkdf2Prefix = "PBKDF2-SHA256$600000$";

    /// <summary>
    /// Ordinal, case-sensitive prefix test; anything else is treated as a legacy hash.
    /// </summary>
    private static bool IsPbkdf2Hash(string stored) => stored.StartsWith(Pbkdf2Prefix, StringComparison.Ordinal);

    /// <summary>PBKDF2-SHA256, 600.000 tur: "PBKDF2-SHA256$600000$&lt;tuz&gt;$&lt;hex&gt;".</summary>
    private static string HashPasswordPbkdf2(string password, string salt) =>
        Pbkdf2Prefix + salt + "$" + Convert.ToHexString(System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2(
            password, System.Text.Encoding.UTF8.GetBytes(salt), 600_000, System.Security.Cryptography.HashAlgorithmName.SHA256, 32));

    private static bool VerifyPbkdf2(string stored, string password)
    {
        // The salt is the text between the prefix and the last '$'. Hex salts contain no '$', so
        // "PBKDF2-SHA256$600000$AB12$<hex>" gives "AB12".
        var salt = stored[Pbkdf2Prefix.Length..stored.LastIndexOf('$')];
        // Recomputes the full stored string with the extracted salt and compares the two strings
        // in constant time; a length mismatch returns false.
        return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
            System.Text.Encoding.ASCII.GetBytes(stored), System.Text.Encoding.ASCII.GetBytes(HashPasswordPbkdf2(password, salt)));
    }

    /// <summary>Eski biçim (tek tuzlu SHA-256); yalnız eski kayıtları doğrulamak için.</summary>
    private static string LegacyHashPassword(string password, string salt)
    {
        // SHA-256 over the UTF-8 bytes of "salt:password". ToHexString yields uppercase hex, which
        // is why callers compare ignoring case.
        var bytes = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(salt + ":" + password));
        return Convert.ToHexString(bytes);
    }

    /// <summary>
    /// Overwrites any pending command unconditionally, so uninstall takes precedence over
    /// everything; returns false only when no computer has that id.
    /// </summary>
    public bool QueueUninstall(long computerId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE computers SET pending_command='uninstall' WHERE id=$id";
        cmd.Parameters.AddWithValue("$id", computerId);
        return cmd.ExecuteNonQuery() > 0;
    }

    /// <summary>
    /// Only replaces an empty, start or stop command. A pending 'monitor_off' or 'uninstall'
    /// matches no row, so this returns false, the same as for an unknown id.
    /// </summary>
    public bool QueueRemoteStart(long computerId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"UPDATE computers SET pending_command='remote_start'
WHERE id=$id AND (pending_command IS NULL OR pending_command='' OR pending_command='remote_start' OR pending_command='remote_stop')";
        cmd.Parameters.AddWithValue("$id", computerId);
        return cmd.ExecuteNonQuery() > 0;
    }

    /// <summary>
    /// Same guard as QueueRemoteStart, so start and stop can replace each other but never a monitor
    /// or uninstall command.
    /// </summary>
    public bool QueueRemoteStop(long computerId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"UPDATE computers SET pending_command='remote_stop'
WHERE id=$id AND (pending_command IS NULL OR pending_command='' OR pending_command='remote_start' OR pending_command='remote_stop')";
        cmd.Parameters.AddWithValue("$id", computerId);
        return cmd.ExecuteNonQuery() > 0;
    }

    /// <summary>
    /// Duplicate ids are removed first so the count is the number of distinct computers updated.
    /// Computers with a pending uninstall are skipped, and each id runs as its own statement with
    /// no transaction.
    /// </summary>
    public int QueueMonitorOff(IEnumerable<long> computerIds)
    {
        var count = 0;
        using var conn = Open();
        foreach (var id in computerIds.Distinct())
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"UPDATE computers SET pending_command='monitor_off'
WHERE id=$id AND COALESCE(pending_command,'')!='uninstall'";
            cmd.Parameters.AddWithValue("$id", id);
            count += cmd.ExecuteNonQuery();
        }
        return count;
    }

    /// <summary>
    /// Mirror of QueueMonitorOff; it can overwrite a pending monitor_off, start or stop, but not an
    /// uninstall.
    /// </summary>
    public int QueueMonitorOn(IEnumerable<long> computerIds)
    {
        var count = 0;
        using var conn = Open();
        foreach (var id in computerIds.Distinct())
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"UPDATE computers SET pending_command='monitor_on'
WHERE id=$id AND COALESCE(pending_command,'')!='uninstall'";
            cmd.Parameters.AddWithValue("$id", id);
            count += cmd.ExecuteNonQuery();
        }
        return count;
    }

    /// <summary>
    /// Sets the slot to NULL, which every queue guard treats as empty; an unknown id changes
    /// nothing.
    /// </summary>
    public void ClearPendingCommand(long computerId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE computers SET pending_command=NULL WHERE id=$id";
        cmd.Parameters.AddWithValue("$id", computerId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Wraps the read and the write of the counter in one transaction so they commit together.
    /// </summary>
    public long BumpPolicyVersion()
    {
        using var conn = Open();
        using var tx = conn.BeginTransaction();
        var next = IncrementPolicyVersion(conn);
        tx.Commit();
        return next;
    }

    /// <summary>
    /// Reads the counter, adds one, stores it and returns it: a stored "7" becomes "8". long.Parse
    /// throws if the stored value is not numeric.
    /// </summary>
    private static long IncrementPolicyVersion(SqliteConnection conn)
    {
        var next = long.Parse(Get(conn, "settings", "policy_version", "1")) + 1;
        Upsert(conn, "settings", "policy_version", next.ToString());
        return next;
    }

    /// <summary>
    /// Fallback 1 matches the seeded default used when the row is missing.
    /// </summary>
    public long GetPolicyVersion()
    {
        using var conn = Open();
        return long.Parse(Get(conn, "settings", "policy_version", "1"));
    }
}
