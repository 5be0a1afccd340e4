/*
 * Counts bytes by direction and turns them into smoothed bytes-per-second rates. Record adds to
 * per-window counters and lifetime totals with Interlocked, without taking the lock. Under the
 * lock, Snapshot closes the current window once at least 400 ms have passed, divides the drained
 * counters by the elapsed seconds and blends the result into moving averages. Rates only advance
 * when Snapshot is called, so a window spans the time since the previous roll.
 */
using System.Threading;

namespace MelroZo.WebFilter.Core.Bandwidth;

/// <summary>
/// Anlık (bayt/sn) ve toplam (bayt) sayaç — yazan <see cref="Record"/>, okuyan
/// <see cref="Snapshot"/>. Gidiş=yükleme, dönüş=indirmedir.
/// </summary>
public static class InternetRateMeter
{
    private static long _upBytes;
    private static long _downBytes;
    private static long _totalUp;
    private static long _totalDown;
    private static long _windowStart = Environment.TickCount64;
    private static double _emaUp;
    private static double _emaDown;
    private const int WindowMs = 400;
    /// <summary>
    /// The new window's rate carries weight 0.72 and the previous average 0.28; that 0.28 is
    /// written inline below.
    /// </summary>
    private const double EmaAlpha = 0.72;
    private static readonly object Gate = new();

    public static void Record(bool outbound, int bytes)
    {
        if (bytes <= 0) return;
        if (outbound)
        {
            Interlocked.Add(ref _upBytes, bytes);
            Interlocked.Add(ref _totalUp, bytes);
        }
        else
        {
            Interlocked.Add(ref _downBytes, bytes);
            Interlocked.Add(ref _totalDown, bytes);
        }
    }

    /// <summary>EMA ile yumuşatılmış bayt/sn (yükleme, indirme).</summary>
    public static (long Up, long Down) Snapshot()
    {
        lock (Gate)
        {
            MaybeRoll();
            return ((long)_emaUp, (long)_emaDown);
        }
    }

    /// <summary>Toplam bayt (yükleme, indirme).</summary>
    public static (long Up, long Down) Totals() =>
        (Interlocked.Read(ref _totalUp), Interlocked.Read(ref _totalDown));

    private static void MaybeRoll()
    {
        var now = Environment.TickCount64;
        var span = now - _windowStart;
        if (span < WindowMs) return;

        // Example: 5000 bytes drained after 500 ms gives 5000 / 0.5 = 10000 bytes per second.
        var sec = Math.Max(0.001, span / 1000.0);
        var upBps  = Interlocked.Exchange(ref _upBytes, 0) / sec;
        var downBps = Interlocked.Exchange(ref _downBytes, 0) / sec;

        // EMA — pürüzsüz gösterim.
        _emaUp   = _emaUp <= 0 && upBps > 0 ? upBps : _emaUp * 0.28 + upBps * EmaAlpha;
        // The first nonzero reading replaces a zero average outright instead of being blended up
        // from zero.
        _emaDown = _emaDown <= 0 && downBps > 0 ? downBps : _emaDown * 0.28 + downBps * EmaAlpha;
        // A near-idle window quarters the average so the display decays fast, and values under 128
        // snap to zero. Example: average 1000 with an empty window gives 280, then 70, then 0.
        if (upBps < 256) _emaUp *= 0.25;
        if (downBps < 256) _emaDown *= 0.25;
        if (_emaUp < 128) _emaUp = 0;
        if (_emaDown < 128) _emaDown = 0;
        _windowStart = now;
    }
}
