using System.Diagnostics;

namespace MelroZo.WebFilter.Core.Bandwidth;

/// <summary>
/// Token-bucket sınırlayıcı; oran bayt/sn cinsindendir.
/// 0 ⇒ <see cref="IsUnlimited"/>.
/// </summary>
public sealed class TokenBucket
{
    private readonly object _gate = new();
    private double _tokens;
    private long _lastTicks;
    private long _ratePerSec;
    private readonly double _burstSeconds;
    public long ConfiguredBps => _ratePerSec;

    public TokenBucket(long ratePerSec, double burstSeconds = 0.25)
    {
        _ratePerSec = Math.Max(0, ratePerSec);
        _burstSeconds = burstSeconds;
        // A new bucket starts full, so the first burst goes out without waiting.
        _tokens = Capacity;
        _lastTicks = Stopwatch.GetTimestamp();
    }

    /// <summary><c>true</c> ⇒ rate ≤ 0 olduğundan hiçbir bekleme gerekmez.</summary>
    public bool IsUnlimited => _ratePerSec <= 0;

    /// <summary>
    /// Burst size is rate × burst seconds with a floor of one token. For example, 1,000,000 B/s
    /// with 0.25 s gives a capacity of 250,000 bytes.
    /// </summary>
    private double Capacity => Math.Max(_ratePerSec * _burstSeconds, 1);

    public void UpdateRate(long ratePerSec)
    {
        lock (_gate)
        {
            // Refill at the old rate before switching, so time already elapsed is credited at the
            // rate that applied then.
            Refill();
            _ratePerSec = Math.Max(0, ratePerSec);
            // A lower rate also shrinks capacity, so stored tokens are clamped to the new maximum.
            if (_tokens > Capacity) _tokens = Capacity;
        }
    }

    /// <summary>
    /// <paramref name="bytes"/> bayt için jeton harcar. Gönderilebilmesi için
    /// gereken süreyi döndürür; yeterli jeton varsa <c>TimeSpan.Zero</c>.
    /// </summary>
    public TimeSpan Reserve(long bytes)
    {
        if (_ratePerSec <= 0 || bytes <= 0) return TimeSpan.Zero;
        lock (_gate)
        {
            Refill();
            // The balance may go negative. The debt is repaid by later refills, so following
            // callers also wait.
            _tokens -= bytes;
            if (_tokens >= 0) return TimeSpan.Zero;
            var deficit = -_tokens;
            // For example, a deficit of 50,000 bytes at 100,000 B/s gives 0.5 s.
            return TimeSpan.FromSeconds(deficit / _ratePerSec);
        }
    }

    private void Refill()
    {
        var now = Stopwatch.GetTimestamp();
        var elapsed = (double)(now - _lastTicks) / Stopwatch.Frequency;
        _lastTicks = now;
        _tokens = Math.Min(Capacity, _tokens + elapsed * _ratePerSec);
    }
}

/// <summary>İki TokenBucket; gidiş (upload) ve dönüş (download) için ayrı sınır.</summary>
public sealed class BandwidthLimiter
{
    private volatile TokenBucket _upload;
    private volatile TokenBucket _download;

    public BandwidthLimiter(long uploadBps, long downloadBps)
    {
        _upload = new TokenBucket(uploadBps);
        _download = new TokenBucket(downloadBps);
    }

    public void Reconfigure(long uploadBps, long downloadBps)
    {
        // Unchanged rates keep the existing buckets and their balance. Any change replaces both
        // buckets, which start full.
        if (_upload.ConfiguredBps == uploadBps && _download.ConfiguredBps == downloadBps)
            return;
        _upload = new TokenBucket(uploadBps);
        _download = new TokenBucket(downloadBps);
    }

    public bool HasAnyLimit => !_upload.IsUnlimited || !_download.IsUnlimited;
    public long UploadBps => _upload.ConfiguredBps;
    public long DownloadBps => _download.ConfiguredBps;

    /// <summary>İstemci/hedefe giden yolda <paramref name="bytes"/> bayt için gerekli bekleme süresi.</summary>
    public TimeSpan ReserveOutbound(int bytes) => _upload.Reserve(bytes);

    /// <summary>Hedeften istemciye akan yolda <paramref name="bytes"/> bayt için gerekli bekleme süresi.</summary>
    public TimeSpan ReserveInbound(int bytes) => _download.Reserve(bytes);
}
