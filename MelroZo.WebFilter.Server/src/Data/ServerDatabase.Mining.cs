using Microsoft.Data.Sqlite;
using MelroZo.WebFilter.Contracts;

namespace MelroZo.WebFilter.Server.Data;

/// <summary>OC önerisi için masa: kart, coin algoritması ve madenci.</summary>
public sealed record MiningOcTarget(long Id, string Name, string? Gpu, string Algorithm, string CoinName, string MinerId);

public sealed partial class ServerDatabase
{
    private static void EnsureMiningTables(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"CREATE TABLE IF NOT EXISTS mining_coins (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT NOT NULL COLLATE NOCASE UNIQUE,
    wallet TEXT NOT NULL,
    pool TEXT NOT NULL,
    algorithm TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS mining_pcs (
    computer_id INTEGER PRIMARY KEY,
    coin_id INTEGER NOT NULL DEFAULT 0,
    miner_id TEXT,
    state TEXT NOT NULL DEFAULT 'stop',
    fan_mode TEXT NOT NULL DEFAULT 'auto',
    fan_percent INTEGER NOT NULL DEFAULT 0,
    power_watts INTEGER NOT NULL DEFAULT 0,
    core_mhz INTEGER NOT NULL DEFAULT 0,
    mem_mhz INTEGER NOT NULL DEFAULT 0,
    extra_args TEXT,
    oc_index INTEGER NOT NULL DEFAULT -1,
    running INTEGER NOT NULL DEFAULT 0,
    hashrate_mhs REAL NOT NULL DEFAULT 0,
    note TEXT,
    report_utc TEXT
);
CREATE TABLE IF NOT EXISTS mining_errors (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    computer_id INTEGER NOT NULL,
    utc TEXT NOT NULL,
    message TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS mining_daily (
    computer_id INTEGER NOT NULL,
    day TEXT NOT NULL,
    seconds INTEGER NOT NULL DEFAULT 0,
    stops INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY (computer_id, day)
);";
        cmd.ExecuteNonQuery();
    }

    // ----- Masa ekranı -----

    public MiningDeskDto GetMiningDesk()
    {
        using var conn = Open();
        var sw = ReadMiningSwitches(conn);
        var desk = new MiningDeskDto
        {
            Coins = ReadMiningCoins(conn),
            Errors = new List<MiningErrorDto>(),
            Enabled = sw.Enabled,
            MouseHoldSeconds = sw.MouseHold,
            RecheckSeconds = sw.Recheck,
            PanCafe = sw.PanCafe,
            EveryCafe = sw.EveryCafe,
            LockMonitorOff = sw.LockMonitorOff,
        };

        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = @"SELECT c.display_name, e.utc, e.message FROM mining_errors e
JOIN computers c ON c.id = e.computer_id ORDER BY e.id DESC LIMIT 100";
            using var r = cmd.ExecuteReader();
            while (r.Read())
                desk.Errors.Add(new MiningErrorDto
                {
                    Name = r.GetString(0),
                    TimeText = DateTime.Parse(r.GetString(1), null, System.Globalization.DateTimeStyles.RoundtripKind).ToLocalTime().ToString("dd.MM HH:mm"),
                    Message = r.GetString(2),
                });
        }

        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = @"SELECT c.id, c.display_name, c.hw_gpu, c.hw_gpu_mem, c.last_seen, c.gpu_temp, c.gpu_mem_temp, c.gpu_power_w,
       COALESCE(p.coin_id,0), k.name, p.miner_id, p.extra_args, p.note, COALESCE(p.running,0), COALESCE(p.hashrate_mhs,0),
       COALESCE(p.fan_mode,'auto'), COALESCE(p.fan_percent,0), COALESCE(p.power_watts,0), COALESCE(p.core_mhz,0),
       COALESCE(p.mem_mhz,0), COALESCE(p.oc_index,-1),
       (SELECT COALESCE(SUM(seconds),0) FROM mining_daily d WHERE d.computer_id=c.id AND d.day=$today),
       (SELECT COALESCE(SUM(seconds),0) FROM mining_daily d WHERE d.computer_id=c.id),
       (SELECT COALESCE(SUM(stops),0) FROM mining_daily d WHERE d.computer_id=c.id AND d.day=$today),
       (SELECT COALESCE(SUM(stops),0) FROM mining_daily d WHERE d.computer_id=c.id)
FROM computers c
LEFT JOIN mining_pcs p ON p.computer_id = c.id
LEFT JOIN mining_coins k ON k.id = p.coin_id
WHERE COALESCE(c.removed,0)=0
ORDER BY c.display_name";
            cmd.Parameters.AddWithValue("$today", TurkeyDayString(DateTime.UtcNow));
            var now = DateTime.UtcNow;
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var online = !r.IsDBNull(4) && (now - DateTime.Parse(r.GetString(4), null, System.Globalization.DateTimeStyles.RoundtripKind)).TotalSeconds <= OnlineTimeoutSeconds;
                desk.Pcs.Add(new MiningPcDto
                {
                    ComputerId = r.GetInt64(0),
                    Name = r.GetString(1),
                    Gpu = r.IsDBNull(2) ? null : r.GetString(2),
                    GpuMemory = r.IsDBNull(3) ? null : r.GetString(3),
                    Online = online,
                    GpuTemp = r.IsDBNull(5) ? null : r.GetDouble(5),
                    VramTemp = r.IsDBNull(6) ? null : r.GetDouble(6),
                    GpuPowerWatts = r.IsDBNull(7) ? null : r.GetDouble(7),
                    CoinId = r.GetInt64(8),
                    Coin = r.IsDBNull(9) ? null : r.GetString(9),
                    MinerId = r.IsDBNull(10) ? null : r.GetString(10),
                    ExtraArgs = r.IsDBNull(11) ? null : r.GetString(11),
                    Note = !online ? "Bilgisayar kapalı" : r.IsDBNull(12) ? "" : r.GetString(12),
                    Running = online && r.GetInt64(13) != 0,
                    HashrateMhs = r.GetDouble(14),
                    FanMode = r.GetString(15),
                    FanPercent = r.GetInt32(16),
                    PowerWatts = r.GetInt32(17),
                    CoreMhz = r.GetInt32(18),
                    MemMhz = r.GetInt32(19),
                    OcIndex = r.GetInt32(20),
                    TodayHours = Math.Round(r.GetInt64(21) / 3600.0, 2),
                    TotalHours = Math.Round(r.GetInt64(22) / 3600.0, 2),
                    TodayStops = r.GetInt32(23),
                    TotalStops = r.GetInt32(24),
                });
            }
        }
        return desk;
    }

    /// <summary>Kazım anahtarları (settings mining_*); masa ekranı ve masa emri aynı değerleri okur.</summary>
    private static (bool Enabled, int MouseHold, int Recheck, bool PanCafe, bool EveryCafe, bool LockMonitorOff) ReadMiningSwitches(SqliteConnection conn) =>
        (Get(conn, "settings", "mining_enabled", "0") == "1",
         int.Parse(Get(conn, "settings", "mining_mouse_hold_seconds", "5")),
         int.Parse(Get(conn, "settings", "mining_recheck_seconds", "300")),
         Get(conn, "settings", "mining_pancafe", "0") == "1",
         Get(conn, "settings", "mining_everycafe", "0") == "1",
         Get(conn, "settings", "mining_lock_monitor_off", "0") == "1");

    private static List<MiningCoinDto> ReadMiningCoins(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id, name, wallet, pool, algorithm FROM mining_coins ORDER BY name";
        var list = new List<MiningCoinDto>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new MiningCoinDto { Id = r.GetInt64(0), Name = r.GetString(1), Wallet = r.GetString(2), Pool = r.GetString(3), Algorithm = r.GetString(4) });
        return list;
    }

    // ----- Coinler -----

    public string? AddMiningCoin(string name, string wallet, string pool, string algorithm) =>
        SaveMiningCoin(null, name, wallet, pool, algorithm);

    public string? UpdateMiningCoin(long id, string name, string wallet, string pool, string algorithm) =>
        SaveMiningCoin(id, name, wallet, pool, algorithm);

    private string? SaveMiningCoin(long? id, string name, string wallet, string pool, string algorithm)
    {
        name = name.Trim();
        algorithm = algorithm.Trim();
        if (name.Length < 2 || algorithm.Length < 2) return "İsim ve algoritma kodu yazılmalı";
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = id is null
            ? "INSERT INTO mining_coins(name, wallet, pool, algorithm) VALUES ($n, $w, $p, $a)"
            : "UPDATE mining_coins SET name=$n, wallet=$w, pool=$p, algorithm=$a WHERE id=$id";
        cmd.Parameters.AddWithValue("$n", name);
        cmd.Parameters.AddWithValue("$w", wallet.Trim());
        cmd.Parameters.AddWithValue("$p", pool.Trim());
        cmd.Parameters.AddWithValue("$a", algorithm);
        cmd.Parameters.AddWithValue("$id", id ?? 0);
        try
        {
            return cmd.ExecuteNonQuery() > 0 ? null : "Coin bulunamadı";
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == 19)
        {
            return "Bu isimde coin zaten var";
        }
    }

    public string? DeleteMiningCoin(long id)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM mining_coins WHERE id=$id";
        cmd.Parameters.AddWithValue("$id", id);
        if (cmd.ExecuteNonQuery() == 0) return "Coin bulunamadı";
        using var free = conn.CreateCommand();
        free.CommandText = "UPDATE mining_pcs SET coin_id=0 WHERE coin_id=$id";
        free.Parameters.AddWithValue("$id", id);
        free.ExecuteNonQuery();
        return null;
    }

    public void ClearMiningErrors()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM mining_errors";
        cmd.ExecuteNonQuery();
    }

    // ----- Anahtarlar -----

    private void SetMiningSetting(string key, string value)
    {
        using var conn = Open();
        Upsert(conn, "settings", key, value);
    }

    public void SetMiningEnabled(bool enabled) => SetMiningSetting("mining_enabled", enabled ? "1" : "0");
    public void SetPanCafe(bool enabled) => SetMiningSetting("mining_pancafe", enabled ? "1" : "0");
    public void SetEveryCafe(bool enabled) => SetMiningSetting("mining_everycafe", enabled ? "1" : "0");
    public void SetLockMonitorOff(bool enabled) => SetMiningSetting("mining_lock_monitor_off", enabled ? "1" : "0");

    public string? SetMouseHoldSeconds(int seconds)
    {
        if (seconds is < 1 or > 600) return "Dokunma süresi 1 ile 600 saniye arasında olmalı";
        SetMiningSetting("mining_mouse_hold_seconds", seconds.ToString());
        return null;
    }

    public string? SetRecheckSeconds(int seconds)
    {
        if (seconds is < 10 or > 3600) return "Devreye süresi 10 ile 3600 saniye arasında olmalı";
        SetMiningSetting("mining_recheck_seconds", seconds.ToString());
        return null;
    }

    /// <summary>pan: yalnız PanCafe, every: yalnız EveryCafe, off: ikisi de kapalı.</summary>
    public string? SetCafeMode(string mode)
    {
        var m = (mode ?? "").Trim().ToLowerInvariant();
        if (m is not ("pan" or "every" or "off")) return "Kafe modu pan, every ya da off olmalı";
        SetPanCafe(m == "pan");
        SetEveryCafe(m == "every");
        return null;
    }

    // ----- Masa ataması ve OC -----

    public string? AssignMining(MiningAssignRequest req)
    {
        if (req.ComputerIds is not { Count: > 0 }) return "Masa seçilmedi";
        var state = req.State?.Trim().ToLowerInvariant();
        if (state is not (null or "run" or "stop")) return "Durum run ya da stop olmalı";
        var fanMode = req.FanMode?.Trim().ToLowerInvariant();
        if (fanMode is not (null or "auto" or "manual")) return "Fan modu auto ya da manual olmalı";
        if (req.FanPercent is < 0 or > 100) return "Fan yüzdesi 0 ile 100 arasında olmalı";
        if (req.MinerId != null && MiningProgramList.Find(req.MinerId) is null) return "Madenci programı bulunamadı";
        string? extra = null;
        if (req.ExtraArgs != null && !MiningExtraArgs.TryClean(req.ExtraArgs, out extra, out var extraError)) return extraError;

        using var conn = Open();
        if (req.CoinId is > 0)
        {
            using var chk = conn.CreateCommand();
            chk.CommandText = "SELECT 1 FROM mining_coins WHERE id=$id";
            chk.Parameters.AddWithValue("$id", req.CoinId.Value);
            if (chk.ExecuteScalar() is null) return "Coin bulunamadı";
        }

        using var tx = conn.BeginTransaction();
        foreach (var id in req.ComputerIds.Distinct())
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = @"INSERT OR IGNORE INTO mining_pcs(computer_id) VALUES ($id);
UPDATE mining_pcs SET
  state=COALESCE($state, state), coin_id=COALESCE($coin, coin_id), miner_id=COALESCE($miner, miner_id),
  fan_mode=COALESCE($fm, fan_mode), fan_percent=COALESCE($fp, fan_percent), power_watts=COALESCE($pw, power_watts),
  core_mhz=COALESCE($core, core_mhz), mem_mhz=COALESCE($mem, mem_mhz), extra_args=COALESCE($extra, extra_args)
WHERE computer_id=$id;";
            if (req.ResetOc)
                cmd.CommandText += "UPDATE mining_pcs SET power_watts=0, core_mhz=0, mem_mhz=0, extra_args='', oc_index=-1 WHERE computer_id=$id;";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.Parameters.AddWithValue("$state", (object?)state ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$coin", (object?)req.CoinId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$miner", (object?)MiningProgramList.Find(req.MinerId)?.Id ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$fm", (object?)fanMode ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$fp", (object?)req.FanPercent ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$pw", (object?)req.PowerWatts ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$core", (object?)req.CoreMhz ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$mem", (object?)req.MemMhz ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$extra", (object?)extra ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
        return null;
    }

    public List<MiningOcTarget> ListMiningOcTargets(IEnumerable<long> computerIds)
    {
        var list = new List<MiningOcTarget>();
        using var conn = Open();
        foreach (var id in computerIds.Distinct())
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"SELECT c.id, c.display_name, c.hw_gpu, k.algorithm, k.name, p.miner_id
FROM computers c
LEFT JOIN mining_pcs p ON p.computer_id = c.id
LEFT JOIN mining_coins k ON k.id = p.coin_id
WHERE c.id=$id AND COALESCE(c.removed,0)=0";
            cmd.Parameters.AddWithValue("$id", id);
            using var r = cmd.ExecuteReader();
            if (r.Read())
                list.Add(new MiningOcTarget(r.GetInt64(0), r.GetString(1), r.IsDBNull(2) ? null : r.GetString(2),
                    r.IsDBNull(3) ? "" : r.GetString(3), r.IsDBNull(4) ? "" : r.GetString(4),
                    r.IsDBNull(5) ? MiningProgramList.DefaultId : r.GetString(5)));
        }
        return list;
    }

    public void WriteMiningOc(long computerId, int power, int coreOffset, int memOffset, string extra, int index)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"INSERT OR IGNORE INTO mining_pcs(computer_id) VALUES ($id);
UPDATE mining_pcs SET power_watts=$pw, core_mhz=$core, mem_mhz=$mem, extra_args=$extra, oc_index=$idx WHERE computer_id=$id;";
        cmd.Parameters.AddWithValue("$id", computerId);
        cmd.Parameters.AddWithValue("$pw", power);
        cmd.Parameters.AddWithValue("$core", coreOffset);
        cmd.Parameters.AddWithValue("$mem", memOffset);
        cmd.Parameters.AddWithValue("$extra", extra);
        cmd.Parameters.AddWithValue("$idx", index);
        cmd.ExecuteNonQuery();
    }

    // ----- Masa (istemci) tarafı -----

    public MiningOrderDto GetMiningOrder(long computerId, string token)
    {
        if (!ValidateAgent(computerId, token)) return new MiningOrderDto { Ok = false };
        using var conn = Open();
        var sw = ReadMiningSwitches(conn);
        var order = new MiningOrderDto
        {
            Ok = true,
            MouseHoldSeconds = sw.MouseHold,
            RecheckSeconds = sw.Recheck,
            PanCafe = sw.PanCafe,
            EveryCafe = sw.EveryCafe,
            LockMonitorOff = sw.LockMonitorOff,
        };
        var enabled = sw.Enabled;
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT c.display_name, p.state, k.name, k.algorithm, k.pool, k.wallet, p.miner_id,
       p.fan_mode, p.fan_percent, p.power_watts, p.core_mhz, p.mem_mhz, p.extra_args
FROM computers c
JOIN mining_pcs p ON p.computer_id = c.id
LEFT JOIN mining_coins k ON k.id = p.coin_id
WHERE c.id=$id";
        cmd.Parameters.AddWithValue("$id", computerId);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return order;
        var miner = MiningProgramList.Find(r.IsDBNull(6) ? null : r.GetString(6)) ?? MiningProgramList.Default;
        var worker = new string(r.GetString(0).Where(char.IsAsciiLetterOrDigit).ToArray());
        order.Run = enabled && r.GetString(1) == "run" && !r.IsDBNull(2);
        order.Coin = r.IsDBNull(2) ? null : r.GetString(2);
        order.Algorithm = r.IsDBNull(3) ? null : r.GetString(3);
        order.Pool = r.IsDBNull(4) ? null : r.GetString(4);
        order.Wallet = r.IsDBNull(5) ? null : r.GetString(5);
        order.Worker = worker.Length > 0 ? worker : "PC" + computerId;
        order.MinerId = miner.Id;
        order.Exe = miner.Exe;
        order.FanMode = r.GetString(7);
        order.FanPercent = r.GetInt32(8);
        order.PowerWatts = r.GetInt32(9);
        order.CoreMhz = r.GetInt32(10);
        order.MemMhz = r.GetInt32(11);
        order.ExtraArgs = r.IsDBNull(12) ? null : r.GetString(12);
        return order;
    }

    /// <summary>Masanın kazım bildirimi: durum, hız ve not yazılır; çalışma süresi ve duruşlar günlük sayılır; hata satırı eklenir.</summary>
    public bool ApplyMiningReport(MiningReportDto req)
    {
        if (!ValidateAgent(req.ComputerId, req.AgentToken ?? "")) return false;
        using var conn = Open();
        var now = DateTime.UtcNow;
        bool wasRunning = false;
        DateTime? last = null;
        using (var sel = conn.CreateCommand())
        {
            sel.CommandText = "SELECT running, report_utc FROM mining_pcs WHERE computer_id=$id";
            sel.Parameters.AddWithValue("$id", req.ComputerId);
            using var r = sel.ExecuteReader();
            if (r.Read())
            {
                wasRunning = r.GetInt64(0) != 0;
                last = r.IsDBNull(1) ? null : DateTime.Parse(r.GetString(1), null, System.Globalization.DateTimeStyles.RoundtripKind);
            }
        }

        var seconds = wasRunning && req.Running && last is { } l && (now - l).TotalSeconds is > 0 and <= 300 ? (long)(now - l).TotalSeconds : 0;
        var stop = wasRunning && !req.Running ? 1 : 0;
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"INSERT OR IGNORE INTO mining_pcs(computer_id) VALUES ($id);
UPDATE mining_pcs SET running=$run, hashrate_mhs=$hr, note=$note, report_utc=$utc WHERE computer_id=$id;
INSERT INTO mining_daily(computer_id, day, seconds, stops) VALUES ($id, $day, $sec, $stop)
ON CONFLICT(computer_id, day) DO UPDATE SET seconds = seconds + excluded.seconds, stops = stops + excluded.stops;";
        if (!string.IsNullOrWhiteSpace(req.Error))
            cmd.CommandText += "INSERT INTO mining_errors(computer_id, utc, message) VALUES ($id, $utc, $err);";
        cmd.Parameters.AddWithValue("$id", req.ComputerId);
        cmd.Parameters.AddWithValue("$run", req.Running ? 1 : 0);
        cmd.Parameters.AddWithValue("$hr", req.Running ? Math.Max(0, req.HashrateMhs) : 0);
        cmd.Parameters.AddWithValue("$note", (object?)NullIfEmpty(req.Note) ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$utc", now.ToString("o"));
        cmd.Parameters.AddWithValue("$day", TurkeyDayString(now));
        cmd.Parameters.AddWithValue("$sec", seconds);
        cmd.Parameters.AddWithValue("$stop", stop);
        cmd.Parameters.AddWithValue("$err", req.Error?.Trim() ?? "");
        cmd.ExecuteNonQuery();
        return true;
    }
}
