/*
 * Stores per-computer temperature readings and daily network usage in SQLite, and reads them back
 * as summaries. Each heartbeat sample goes through RecordTemperatureSample, which range-checks and
 * rounds the readings and overwrites the live columns on computers every time. At most once per 60
 * seconds it also adds a temperature_samples row, folds that reading into temperature_daily and
 * may run the hourly purge of data older than seven days. AddUsageDelta adds byte counts to a
 * per-day usage_daily row, and GetTemperatureSummary and GetUsageSummary turn these tables into
 * ranked DTOs with formatted text. Day keys are yyyy-MM-dd strings from TurkeyDayString, so
 * comparing them as strings orders them by date.
 */
using Microsoft.Data.Sqlite;
using MelroZo.WebFilter.Contracts;

namespace MelroZo.WebFilter.Server.Data;

public sealed partial class ServerDatabase
{
    /// <summary>
    /// Heartbeat'tan gelen sıcaklık örneğini kaydeder. computers tablosundaki anlık
    /// sıcaklık kolonları her örnekte güncellenir. temperature_samples'a dakikada en
    /// fazla bir satır eklenir ve yalnızca o zaman temperature_daily özeti artımlı
    /// güncellenir. temperature_daily.day sütunu Türkiye tarihini (TurkeyDayString) kullanır.
    /// </summary>
    private void RecordTemperatureSample(SqliteConnection conn, long computerId, TemperatureSnapshotDto t)
    {
        // Readings outside the open range 0 to 150 become null, so a sensor that reports 0, NaN or
        // an out-of-range value counts as missing; 72.46 is stored as 72.5.
        double? cpu = NormalizeTemp(t.CpuTemperature);
        double? gpu = NormalizeTemp(t.GpuTemperature);
        double? vram = NormalizeTemp(t.GpuMemoryTemperature);
        double? mb = NormalizeTemp(t.MotherboardTemperature);
        // Only power readings between 0.5 and 900 are kept, rounded to whole watts; power goes
        // only to the live computers columns, never to the sample or daily tables.
        double? gpuPw = NormalizePower(t.GpuPowerWatts);
        // The "o" format of a UTC value has a fixed width and ends in Z, so the stored utc strings
        // sort in time order; the throttle check and the purge depend on that.
        var nowUtc = (t.SampledUtc ?? DateTime.UtcNow).ToUniversalTime();
        var utcStr = nowUtc.ToString("o");
        // A heartbeat with no usable reading clears the live values but writes no sample or daily
        // row, so a computer without sensors adds nothing to the history.
        if (cpu == null && gpu == null && vram == null && mb == null && gpuPw == null)
        {
            // Hiç sensör değeri yok: anlık değerler boşaltılır, kaynak bilgisi güncellenir.
            UpdateComputerTemps(conn, computerId, null, null, null, null, null, utcStr,
                t.CpuTemperatureSource ?? "Sensör yok", t.GpuTemperatureSource);
            return;
        }

        // Örnek tablosuna en az 60 sn aralıkla satır eklenir; arada gelen örneklerde
        // yalnızca anlık kolonlar güncellenir.
        using (var sel = conn.CreateCommand())
        {
            // The latest sample is taken by highest id, which assumes ids grow with insertion. If
            // the stored time cannot be parsed, the new sample is inserted. An incoming time
            // earlier than the stored one gives a negative gap and is also treated as inside the
            // 60-second window.
            sel.CommandText = "SELECT utc FROM temperature_samples WHERE computer_id=$id ORDER BY id DESC LIMIT 1";
            sel.Parameters.AddWithValue("$id", computerId);
            var last = sel.ExecuteScalar() as string;
            if (last != null &&
                DateTime.TryParse(last, null, System.Globalization.DateTimeStyles.RoundtripKind, out var prev) &&
                (nowUtc - prev.ToUniversalTime()).TotalSeconds < 60)
            {
                // A throttled sample still refreshes the live columns but skips the daily summary
                // and the purge, so each daily row counts roughly one reading per minute.
                UpdateComputerTemps(conn, computerId, cpu, gpu, vram, mb, gpuPw, utcStr,
                    t.CpuTemperatureSource, t.GpuTemperatureSource);
                return;
            }
        }

        // The steps after the insert run in a fixed order: update the live columns, upsert the
        // daily row, then possibly purge. A sample reaches the daily summary only when it has been
        // inserted here.
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = @"INSERT INTO temperature_samples(computer_id, utc, cpu, gpu, gpu_mem, mb)
VALUES ($id, $utc, $cpu, $gpu, $vram, $mb)";
            cmd.Parameters.AddWithValue("$id", computerId);
            cmd.Parameters.AddWithValue("$utc", utcStr);
            cmd.Parameters.AddWithValue("$cpu", (object?)cpu ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$gpu", (object?)gpu ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$vram", (object?)vram ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$mb", (object?)mb ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }

        // computers tablosundaki anlık sıcaklık kolonlarını güncelle.
        UpdateComputerTemps(conn, computerId, cpu, gpu, vram, mb, gpuPw, utcStr,
            t.CpuTemperatureSource, t.GpuTemperatureSource);

        // Günlük özeti bu örnekle güncelle.
        UpsertTemperatureDaily(conn, computerId, nowUtc, cpu, gpu, vram, mb);

        // Saatte en fazla bir kez eski sıcaklık verilerini temizle.
        MaybePurgeOldTemperatureData(conn);
    }

    private static void MaybePurgeOldTemperatureData(SqliteConnection conn)
    {
        // Saatte en fazla bir kez 7 günden eski örnekleri ve günlük özetleri sil.
        if ((DateTime.UtcNow - _lastTempPurgeUtc).TotalHours < 1) return;
        // The timestamp is set before the purge runs, so if the purge throws, the next attempt
        // still waits an hour. The field is static, so one timestamp covers every ServerDatabase
        // instance.
        _lastTempPurgeUtc = DateTime.UtcNow;
        PurgeOldTemperatureData(conn);
    }

    /// <summary>computers.* anlık sıcaklık kolonlarını heartbeat'tan gelen yeni değerle günceller.</summary>
    private static void UpdateComputerTemps(SqliteConnection conn, long computerId,
        double? cpu, double? gpu, double? vram, double? mb, double? gpuPower, string utcStr,
        string? cpuSrc, string? gpuSrc)
    {
        // The numeric columns are always overwritten, with NULL for missing readings. The two
        // source columns use COALESCE, so a null source keeps the stored text.
        using var u = conn.CreateCommand();
        u.CommandText = @"UPDATE computers SET
  cpu_temp=$cpu, gpu_temp=$gpu, gpu_mem_temp=$vram, mb_temp=$mb,
  gpu_power_w=$gp,
  temps_utc=$utc,
  cpu_temp_source=COALESCE($cs, cpu_temp_source),
  gpu_temp_source=COALESCE($gs, gpu_temp_source)
WHERE id=$id";
        u.Parameters.AddWithValue("$cpu", (object?)cpu ?? DBNull.Value);
        u.Parameters.AddWithValue("$gpu", (object?)gpu ?? DBNull.Value);
        u.Parameters.AddWithValue("$vram", (object?)vram ?? DBNull.Value);
        u.Parameters.AddWithValue("$mb", (object?)mb ?? DBNull.Value);
        u.Parameters.AddWithValue("$gp", (object?)gpuPower ?? DBNull.Value);
        u.Parameters.AddWithValue("$utc", utcStr);
        u.Parameters.AddWithValue("$cs", NullIfEmpty(cpuSrc) ?? (object)DBNull.Value);
        u.Parameters.AddWithValue("$gs", NullIfEmpty(gpuSrc) ?? (object)DBNull.Value);
        u.Parameters.AddWithValue("$id", computerId);
        u.ExecuteNonQuery();
    }

    private static void UpsertTemperatureDaily(SqliteConnection conn, long computerId, DateTime utc,
        double? cpu, double? gpu, double? vram, double? mb)
    {
        // The day key comes from the sample's own time, not from the server clock.
        var day = TurkeyDayString(utc);
        // Her ölçüm yaklaşık bir dakika sayılır: CPU/GPU tepe değeri 60 ve üzeri uyarı,
        // 80 ve üzeri kritik dakika olarak eklenir.
        var peak = MaxOf(cpu, gpu);
        // With cpu 65 and gpu 82 the peak is 82, which adds one warning minute and one critical
        // minute. If both are null, the pattern match fails and both increments are 0.
        int warnInc = (peak is >= 60) ? 1 : 0;
        int critInc = (peak is >= 80) ? 1 : 0;

        using var up = conn.CreateCommand();
        // The first row of a day stores the reading as max and average, and sample_count becomes 1
        // or 0 depending on whether a CPU value is present. Later rows keep the largest non-null
        // maximum and add to the warning and critical counters. The average is a running mean over
        // CPU samples only: an average of 50 over 2 samples plus a new 62 gives (100+62)/3 = 54.
        // SQLite requires a unique constraint on (computer_id, day) to match this ON CONFLICT
        // target.
        up.CommandText = @"INSERT INTO temperature_daily(computer_id, day, max_cpu, max_gpu, max_vram, max_mb, avg_cpu, sample_count, minutes_warn, minutes_crit)
VALUES ($id, $day, $cpu, $gpu, $vram, $mb, $cpu, $cpu IS NOT NULL, $w, $c)
ON CONFLICT(computer_id, day) DO UPDATE SET
  max_cpu = CASE
    WHEN excluded.max_cpu IS NOT NULL AND (max_cpu IS NULL OR excluded.max_cpu > max_cpu)
    THEN excluded.max_cpu ELSE max_cpu END,
  max_gpu = CASE
    WHEN excluded.max_gpu IS NOT NULL AND (max_gpu IS NULL OR excluded.max_gpu > max_gpu)
    THEN excluded.max_gpu ELSE max_gpu END,
  max_vram = CASE
    WHEN excluded.max_vram IS NOT NULL AND (max_vram IS NULL OR excluded.max_vram > max_vram)
    THEN excluded.max_vram ELSE max_vram END,
  max_mb = CASE
    WHEN excluded.max_mb IS NOT NULL AND (max_mb IS NULL OR excluded.max_mb > max_mb)
    THEN excluded.max_mb ELSE max_mb END,
  avg_cpu = CASE
    WHEN excluded.avg_cpu IS NOT NULL THEN
      ((COALESCE(avg_cpu,0) * sample_count) + excluded.avg_cpu) / (sample_count + 1.0)
    ELSE avg_cpu END,
  sample_count = sample_count + (excluded.avg_cpu IS NOT NULL),
  minutes_warn = minutes_warn + excluded.minutes_warn,
  minutes_crit = minutes_crit + excluded.minutes_crit";
        up.Parameters.AddWithValue("$id", computerId);
        up.Parameters.AddWithValue("$day", day);
        up.Parameters.AddWithValue("$cpu", (object?)cpu ?? DBNull.Value);
        up.Parameters.AddWithValue("$gpu", (object?)gpu ?? DBNull.Value);
        up.Parameters.AddWithValue("$vram", (object?)vram ?? DBNull.Value);
        up.Parameters.AddWithValue("$mb", (object?)mb ?? DBNull.Value);
        up.Parameters.AddWithValue("$w", warnInc);
        up.Parameters.AddWithValue("$c", critInc);
        up.ExecuteNonQuery();
    }

    private static void PurgeOldTemperatureData(SqliteConnection conn)
    {
        // Örnekler ve günlük özetler: 7 günden eski kayıtlar silinir.
        var sampleCutoff = DateTime.UtcNow.AddDays(-7).ToString("o");
        // Samples are cut by the exact time seven days ago. Daily rows are cut by day key with a
        // strict less-than, so the day seven days ago is kept along with the six days after it.
        var dailyCutoff = TurkeyDayString(DateTime.UtcNow.AddDays(-7));
        using (var d = conn.CreateCommand())
        {
            d.CommandText = "DELETE FROM temperature_samples WHERE utc < $cut";
            d.Parameters.AddWithValue("$cut", sampleCutoff);
            d.ExecuteNonQuery();
        }
        using (var d = conn.CreateCommand())
        {
            d.CommandText = "DELETE FROM temperature_daily WHERE day < $d";
            d.Parameters.AddWithValue("$d", dailyCutoff);
            d.ExecuteNonQuery();
        }
    }

    private static double? NormalizeTemp(double? v)
    {
        // Comparisons with NaN are false, so NaN is also rejected.
        if (v == null || !(v > 0 && v < 150)) return null;
        return Math.Round(v.Value, 1);
    }

    private static double? NormalizePower(double? v)
    {
        if (v == null || !(v > 0.5 && v < 900)) return null;
        return Math.Round(v.Value, 0);
    }

    /// <summary>
    /// Null entries are skipped. If every entry is null or none are given, the result is null.
    /// </summary>
    private static double? MaxOf(params double?[] values)
    {
        double? max = null;
        foreach (var v in values)
        {
            if (v == null) continue;
            if (max == null || v > max) max = v;
        }
        return max;
    }

    public TemperatureSummaryDto GetTemperatureSummary(int days)
    {
        // Only two windows exist: any value of 1 or less means today only, and any other value,
        // such as 2 or 30, becomes 7. For 7, fromDay is six days before today, giving seven day
        // keys including today.
        days = days <= 1 ? 1 : 7;
        var fromDay = TurkeyDayString(DateTime.UtcNow.AddDays(-(days - 1)));
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // The average is weighted by sample_count across days: 50 over 10 samples plus 70 over 30
        // samples gives (500+2100)/40 = 65. The inner join leaves out computers with no daily
        // rows, and removed computers are filtered out.
        cmd.CommandText = @"SELECT d.computer_id, c.display_name,
       MAX(d.max_cpu), MAX(d.max_gpu), MAX(d.max_vram), MAX(d.max_mb),
       CASE WHEN SUM(d.sample_count) > 0
         THEN SUM(COALESCE(d.avg_cpu,0) * d.sample_count) / SUM(d.sample_count)
         ELSE NULL END,
       COALESCE(SUM(d.minutes_warn),0), COALESCE(SUM(d.minutes_crit),0)
FROM temperature_daily d
JOIN computers c ON c.id = d.computer_id
WHERE d.day >= $from AND COALESCE(c.removed,0)=0
GROUP BY d.computer_id, c.display_name
ORDER BY c.display_name";
        cmd.Parameters.AddWithValue("$from", fromDay);

        var list = new List<TemperatureComputerSummaryDto>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            list.Add(new TemperatureComputerSummaryDto
            {
                ComputerId = r.GetInt64(0),
                DisplayName = r.GetString(1),
                MaxCpu = r.IsDBNull(2) ? null : r.GetDouble(2),
                MaxGpu = r.IsDBNull(3) ? null : r.GetDouble(3),
                MaxVram = r.IsDBNull(4) ? null : r.GetDouble(4),
                MaxMotherboard = r.IsDBNull(5) ? null : r.GetDouble(5),
                AvgCpu = r.IsDBNull(6) ? null : Math.Round(r.GetDouble(6), 1),
                WarnMinutes = r.IsDBNull(7) ? 0 : (int)r.GetInt64(7),
                CritMinutes = r.IsDBNull(8) ? 0 : (int)r.GetInt64(8)
            });
        }

        // The SQL order by name is replaced here by the higher of the CPU and GPU peaks. -1 puts
        // computers with neither value last, and the first entry becomes the hottest computer.
        list = list.OrderByDescending(x => MaxOf(x.MaxCpu, x.MaxGpu) ?? -1).ThenBy(x => x.DisplayName, StringComparer.OrdinalIgnoreCase).ToList();
        var hottest = list.FirstOrDefault();
        // MaxGpuC is the highest GPU peak across all computers, so it can belong to a computer
        // other than the hottest one.
        var gpus = list.Where(x => x.MaxGpu != null).Select(x => x.MaxGpu!.Value).ToList();
        return new TemperatureSummaryDto
        {
            Days = days,
            HottestComputerName = hottest?.DisplayName,
            HottestPeakC = hottest != null ? MaxOf(hottest.MaxCpu, hottest.MaxGpu) : null,
            MaxGpuC = gpus.Count > 0 ? gpus.Max() : null,
            TotalWarnMinutes = list.Sum(x => x.WarnMinutes),
            TotalCritMinutes = list.Sum(x => x.CritMinutes),
            Computers = list
        };
    }

    /// <summary>
    /// Bugünün (Türkiye tarihi) usage_daily satırına yükleme/indirme baytlarını ekler;
    /// negatif değerler 0 sayılır.
    /// </summary>
    private static void AddUsageDelta(SqliteConnection conn, long computerId, long up, long down)
    {
        // The day comes from the server clock at call time. Negative deltas are added as 0, so the
        // stored totals never decrease.
        var day = TurkeyDayString(DateTime.UtcNow);
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"INSERT INTO usage_daily(computer_id, day, upload_bytes, download_bytes)
VALUES ($id, $day, $up, $down)
ON CONFLICT(computer_id, day) DO UPDATE SET
  upload_bytes = upload_bytes + excluded.upload_bytes,
  download_bytes = download_bytes + excluded.download_bytes";
        cmd.Parameters.AddWithValue("$id", computerId);
        cmd.Parameters.AddWithValue("$day", day);
        cmd.Parameters.AddWithValue("$up", Math.Max(0, up));
        cmd.Parameters.AddWithValue("$down", Math.Max(0, down));
        cmd.ExecuteNonQuery();
    }

    private static string TurkeyDayString(DateTime utc)
    {
        try
        {
            // SpecifyKind makes the input count as UTC whatever its Kind. If the conversion
            // throws, the server's local date is used instead.
            var d = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), TurkeyTz);
            return d.ToString("yyyy-MM-dd");
        }
        catch
        {
            return DateTime.Now.ToString("yyyy-MM-dd");
        }
    }

    public static string FormatBytes(long bytes)
    {
        // Negative values also take this branch, for example "-5 B".
        if (bytes < 1024)
            return $"{bytes} B";
        double v = bytes;
        string[] units = ["KB", "MB", "GB", "TB"];
        // Each pass divides by 1024 and moves up one unit, stopping at TB. 1536 gives 1.5 KB and
        // 5,368,709,120 gives 5 GB. KB shows at most one decimal, larger units at most two.
        int u = -1;
        do
        {
            v /= 1024;
            u++;
        } while (v >= 1024 && u < units.Length - 1);

        return u == 0 ? $"{v:0.#} {units[u]}" : $"{v:0.##} {units[u]}";
    }

    private static string FormatMbps(long bps)
    {
        // Bytes per second become megabits: 250,000 B/s × 8 / 1,000,000 = 2 Mbps. Rates below 0.01
        // Mbps show as "0 Mbps".
        var mbps = bps <= 0 ? 0 : bps * 8.0 / 1_000_000.0;
        if (mbps >= 0.01)
            return $"{mbps:0.##} Mbps";
        return "0 Mbps";
    }

    public UsageSummaryDto GetUsageSummary(int days)
    {
        // days <= 0: Canlı oturum — masaların oturum toplamları kullanılır, çevrimdışı masalar 0 sayılır.
        var unlimited = days <= 0;
        // Period mode is limited to 1–90 days; a request for 365 becomes 90.
        if (!unlimited)
            days = Math.Clamp(days, 1, 90);

        var todayDay = TurkeyDayString(DateTime.UtcNow);
        // fromDay is used only in period mode. For 7 days it covers today and the six days before
        // it.
        var fromDay = unlimited
            ? todayDay
            : DateTime.Parse(todayDay).AddDays(-(days - 1)).ToString("yyyy-MM-dd");

        var periodLabel = unlimited ? "Canlı oturum (masa kapanınca sıfırlanır)" : days switch
        {
            1 => "Bugün",
            7 => "Son 7 gün",
            30 => "Son 30 gün",
            _ => $"Son {days} gün"
        };

        using var conn = Open();
        using var cmd = conn.CreateCommand();
        if (unlimited)
        {
            // Live mode reads the session counters kept on computers and does not touch
            // usage_daily.
            cmd.CommandText = @"SELECT c.id, c.display_name, c.ip_address, c.mac_address, c.last_seen,
       COALESCE(c.upload_bps,0), COALESCE(c.download_bps,0),
       COALESCE(c.session_up_report,0), COALESCE(c.session_down_report,0)
FROM computers c
WHERE COALESCE(c.removed,0)=0
ORDER BY (COALESCE(c.session_up_report,0) + COALESCE(c.session_down_report,0)) DESC,
         c.display_name";
        }
        else
        {
            // The LEFT JOIN keeps computers with no usage in the range and gives them 0 totals.
            // Both day bounds are inclusive.
            cmd.CommandText = @"SELECT c.id, c.display_name, c.ip_address, c.mac_address, c.last_seen,
       COALESCE(c.upload_bps,0), COALESCE(c.download_bps,0),
       COALESCE(SUM(u.upload_bytes),0), COALESCE(SUM(u.download_bytes),0)
FROM computers c
LEFT JOIN usage_daily u ON u.computer_id = c.id AND u.day >= $from AND u.day <= $to
WHERE COALESCE(c.removed,0)=0
GROUP BY c.id
ORDER BY (COALESCE(SUM(u.upload_bytes),0) + COALESCE(SUM(u.download_bytes),0)) DESC,
         c.display_name";
            cmd.Parameters.AddWithValue("$from", fromDay);
            cmd.Parameters.AddWithValue("$to", todayDay);
        }

        var computers = new List<UsageComputerDto>();
        var now = DateTime.UtcNow;
        long totalUp = 0, totalDown = 0;
        long liveUp = 0, liveDown = 0, onlineCount = 0;

        using (var r = cmd.ExecuteReader())
        {
            while (r.Read())
            {
                var lastSeen = r.IsDBNull(4)
                    ? (DateTime?)null
                    : DateTime.Parse(r.GetString(4), null, System.Globalization.DateTimeStyles.RoundtripKind);
                // A computer counts as online only if last_seen is present and no older than
                // OnlineTimeoutSeconds. A missing last_seen means offline.
                var online = lastSeen.HasValue && (now - lastSeen.Value).TotalSeconds <= OnlineTimeoutSeconds;
                if (online) onlineCount++;

                // In live mode an offline computer shows 0 even if its stored session counters are
                // non-zero. In period mode offline computers keep their stored totals.
                var up = unlimited && !online ? 0L : r.GetInt64(7);
                var down = unlimited && !online ? 0L : r.GetInt64(8);
                var total = up + down;
                totalUp += up;
                totalDown += down;

                // Live rates are counted only for online computers, so stale rates from offline
                // computers are left out of the cafe totals.
                var upBps = online ? r.GetInt64(5) : 0L;
                var downBps = online ? r.GetInt64(6) : 0L;
                liveUp += upBps;
                liveDown += downBps;

                computers.Add(new UsageComputerDto
                {
                    ComputerId = r.GetInt64(0),
                    Name = r.GetString(1),
                    IpAddress = r.IsDBNull(2) ? null : r.GetString(2),
                    MacAddress = r.IsDBNull(3) ? null : r.GetString(3),
                    Online = online,
                    UploadBytes = up,
                    DownloadBytes = down,
                    TotalBytes = total,
                    UploadBps = upBps,
                    DownloadBps = downBps,
                    UploadText = FormatBytes(up),
                    DownloadText = FormatBytes(down),
                    TotalText = FormatBytes(total),
                    LiveUploadText = $"↑ {FormatMbps(upBps)}",
                    LiveDownloadText = $"↓ {FormatMbps(downBps)}"
                });
            }
        }

        // The list is sorted again here because live mode zeroes offline totals after SQL has
        // already ordered rows by the raw counters.
        computers = computers
            .OrderByDescending(x => x.TotalBytes)
            .ThenBy(x => x.Name)
            .ToList();

        var grandTotal = totalUp + totalDown;
        for (var i = 0; i < computers.Count; i++)
        {
            // Ranks start at 1 in the final order. The share is rounded to one decimal, so 300 of
            // 1200 bytes gives 25.0, and when the grand total is 0 every share is 0.
            computers[i].Rank = i + 1;
            computers[i].SharePercent = grandTotal > 0
                ? Math.Round(100.0 * computers[i].TotalBytes / grandTotal, 1)
                : 0;
        }

        // The top user is the first computer with non-zero traffic. Otherwise it is the first
        // computer, whose total is 0, or null when the list is empty.
        var top = computers.FirstOrDefault(x => x.TotalBytes > 0) ?? computers.FirstOrDefault();

        // Days is 0 in live mode, which tells callers that session totals were used instead of a
        // day range.
        return new UsageSummaryDto
        {
            Days = unlimited ? 0 : days,
            PeriodLabel = periodLabel,
            TotalUploadBytes = totalUp,
            TotalDownloadBytes = totalDown,
            TotalBytes = grandTotal,
            TotalUploadText = FormatBytes(totalUp),
            TotalDownloadText = FormatBytes(totalDown),
            TotalText = FormatBytes(grandTotal),
            LiveCafeUploadBps = liveUp,
            LiveCafeDownloadBps = liveDown,
            LiveCafeUploadText = $"↑ {FormatMbps(liveUp)}",
            LiveCafeDownloadText = $"↓ {FormatMbps(liveDown)}",
            ComputerCount = computers.Count,
            OnlineCount = (int)onlineCount,
            TopUserName = top?.Name,
            TopUserTotalText = top?.TotalText,
            Computers = computers
        };
    }
}
