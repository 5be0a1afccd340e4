/*
 * Turns block and allow events into IpLogEntry records in a static queue, and IpLogQueue writes
 * such records to FilterDatabase in batches from a background task. Report and ReportAllow drop
 * loopback hosts, noise hosts and unwanted match types, and throttle repeats per host. They then
 * call EnqueueVisit, which takes the remote IP from a small static resolution cache and starts a
 * background lookup when it misses. DrainTo moves the static queue into an IpLogQueue whenever a
 * caller invokes it. Under load IpLogQueue drops non-block entries, and it keeps a batch whose
 * insert failed.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using MelroZo.WebFilter.Core.Blocklists;
using MelroZo.WebFilter.Core.BlockPage;
using MelroZo.WebFilter.Core.Data;

namespace MelroZo.WebFilter.Core.Logging;

public static class BlockEventLog
{
    /// <summary>
    /// Unbounded: it grows until DrainTo empties it.
    /// </summary>
    private static readonly ConcurrentQueue<IpLogEntry> Queue = new();
    /// <summary>
    /// Maps a key to the last accepted Environment.TickCount64 value. The "block|" and "allow|"
    /// prefixes make the two kinds throttle separately.
    /// </summary>
    private static readonly ConcurrentDictionary<string, long> Throttle = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A null value marks a failed or empty lookup. EnqueueVisit treats it as a miss and resolves
    /// again.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string?> DnsCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Ensures at most one background lookup runs per domain.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> DnsInFlight = new(StringComparer.OrdinalIgnoreCase);
    private const int DnsCacheMax = 2000;
    private const int BlockThrottleMs = 4000;
    private const int AllowThrottleMs = 12000;

    public static void Report(string domain, string reason, string matchType, string? url = null)
    {
        var host = NormalizeDomain(domain, url);
        // An event needs at least a host or a URL to be logged.
        if (host == null && string.IsNullOrWhiteSpace(url))
            return;
        if (host is "127.0.0.1" or "localhost" or "::1")
            return;

        string mt = string.IsNullOrWhiteSpace(matchType) ? "site" : matchType.Trim().ToLowerInvariant();
        // These match types are never logged as block events.
        if (mt is "quic" or "allow" or "limit" or "ip")
            return;
        if (!string.IsNullOrEmpty(host) && DohNoiseHosts.IsNoise(host))
            return;

        // Reason ile uyumlu kategori (Engel Logu etiketi doğru çıksın)
        if (reason != null)
        {
            // The reason prefix overrides the given match type, so matchType "keyword" with reason
            // "pack:x" is logged as "pack".
            if (reason.StartsWith("pack:", StringComparison.OrdinalIgnoreCase))
                mt = "pack";
            else if (reason.StartsWith("blocklist:", StringComparison.OrdinalIgnoreCase)
                || reason.StartsWith("site:", StringComparison.OrdinalIgnoreCase)
                || reason.StartsWith("keyword-host:", StringComparison.OrdinalIgnoreCase))
                mt = "site";
            else if (reason.Contains("keyword", StringComparison.OrdinalIgnoreCase))
                mt = "keyword";
        }

        // When there is no host, the URL becomes the throttle key.
        var throttleKey = "block|" + (host is { Length: > 0 } ? host : url);
        if (!TryThrottle(throttleKey, BlockThrottleMs))
            return;

        // A null reason is logged as "block:" followed by the host.
        EnqueueVisit(host, url, action: "block", reason: reason ?? $"block:{host}",
            matchType: NormalizeMatchType(mt, reason), remotePort: 0);
    }

    /// <summary>
    /// PAC DIRECT rotası (HVCI) — başarılı ziyaret proxy'den geçmez; sadece hafif kayıt.
    /// </summary>
    public static void ReportAllow(string domain, string? url = null, int remotePort = 443)
    {
        // Allow events are recorded only while this KeywordBlockStore flag is on.
        if (!KeywordBlockStore.HvciPassthroughProxy)
            return;

        var host = NormalizeDomain(domain, url);
        if (string.IsNullOrEmpty(host))
            return;
        if (host is "127.0.0.1" or "localhost" or "::1")
            return;
        if (DohNoiseHosts.IsNoise(host))
            return;
        if (KeywordBlockStore.IsInspectBypassHost(host))
            return;

        // Allows are throttled for 12 seconds per host, against 4 seconds for blocks.
        if (!TryThrottle("allow|" + host, AllowThrottleMs))
            return;

        var displayUrl = url;
        if (string.IsNullOrWhiteSpace(displayUrl))
            displayUrl = (remotePort == 80 ? "http://" : "https://") + host + "/";

        EnqueueVisit(host, displayUrl, action: "allow", reason: "pac:visit",
            matchType: "allow", remotePort: remotePort);
    }

    private static string? NormalizeDomain(string? domain, string? url)
    {
        var host = (domain ?? "").Trim().ToLowerInvariant().TrimEnd('.');
        if (host is "127.0.0.1" or "localhost" or "::1" or "bilinmeyen" or "engellenen")
            host = "";

        if (host.Length == 0)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(url) && Uri.TryCreate(url, UriKind.Absolute, out var uri))
                    host = uri.Host.Trim().ToLowerInvariant().TrimEnd('.');
            }
            catch { }
        }

        return string.IsNullOrEmpty(host) ? null : host;
    }

    private static bool TryThrottle(string key, int throttleMs)
    {
        // TickCount64 is monotonic, so changes to the wall clock do not affect throttling.
        long now = Environment.TickCount64;
        if (Throttle.TryGetValue(key, out var last) && now - last < throttleMs)
            return false;
        Throttle[key] = now;
        // Past 4000 keys the whole table is cleared, which resets throttling for every host at
        // once.
        if (Throttle.Count > 4000)
            Throttle.Clear();
        return true;
    }

    private static void EnqueueVisit(string? domain, string? url, string action, string reason,
        string matchType, int remotePort = 0)
    {
        var d = domain ?? "";
        string remote = "127.0.0.1";
        // Without an explicit port, the scheme decides: an https URL gives 443 and anything else
        // gives 80.
        if (remotePort <= 0)
            remotePort = LooksHttps(url) ? 443 : 80;

        if (d.Length > 0 && !IPAddress.TryParse(d, out _))
        {
            if (DnsCache.TryGetValue(d, out var cached) && !string.IsNullOrEmpty(cached))
                remote = cached!;
            else
                TryResolveAsync(d);
        }
        else if (IPAddress.TryParse(d, out _))
        {
            remote = d;
        }

        Queue.Enqueue(new IpLogEntry
        {
            Timestamp = DateTime.UtcNow,
            LocalIp = "127.0.0.1",
            LocalPort = 0,
            RemoteIp = remote,
            RemotePort = remotePort,
            Protocol = "TCP",
            Action = action,
            Reason = reason,
            Domain = string.IsNullOrWhiteSpace(d) ? null : d,
            Url = url ?? (string.IsNullOrWhiteSpace(d) ? null : "https://" + d + "/"),
            MatchType = matchType
        });
    }

    private static bool LooksHttps(string? url)
        => !string.IsNullOrWhiteSpace(url)
           && url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

    private static void TryResolveAsync(string domain)
    {
        // TryAdd fails if a lookup for this domain is already running.
        if (!DnsInFlight.TryAdd(domain, 0))
            return;
        _ = Task.Run(async () =>
        {
            try
            {
                // Lookups give up after two seconds. The timeout lands in the catch block and is
                // stored as a null result.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                var addrs = await Dns.GetHostAddressesAsync(domain, cts.Token).ConfigureAwait(false);
                // An IPv4 address is preferred. Otherwise the first address is used, or null when
                // none came back.
                var v4 = addrs.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
                         ?? addrs.FirstOrDefault();
                var ip = v4?.ToString();
                // Past 2000 names the cache is emptied at once rather than evicted one by one.
                if (DnsCache.Count > DnsCacheMax)
                    DnsCache.Clear();
                DnsCache[domain] = ip;
            }
            catch
            {
                // TryAdd keeps any address that another lookup has already stored for this domain.
                DnsCache.TryAdd(domain, null);
            }
            finally
            {
                DnsInFlight.TryRemove(domain, out _);
            }
        });
    }

    private static string NormalizeMatchType(string mt, string? reason)
    {
        // Known types pass through. Otherwise the type comes from the reason, defaulting to
        // "site", so mt "regex" with reason "custom" becomes "site".
        if (mt == "site" || mt == "keyword" || mt == "pack" || mt == "ip")
            return mt;
        if (reason != null)
        {
            if (reason.StartsWith("pack:", StringComparison.OrdinalIgnoreCase)) return "pack";
            if (reason.StartsWith("blocklist:", StringComparison.OrdinalIgnoreCase)
                || reason.StartsWith("site:", StringComparison.OrdinalIgnoreCase)
                || reason.StartsWith("keyword-host:", StringComparison.OrdinalIgnoreCase)) return "site";
            if (reason.Contains("keyword", StringComparison.OrdinalIgnoreCase)) return "keyword";
        }
        return "site";
    }

    public static void DrainTo(IpLogQueue logs)
    {
        // Entries added while this loop runs may also be moved.
        while (Queue.TryDequeue(out var entry))
            logs.Enqueue(entry);
    }
}

/// <summary>
/// Buffers log entries and inserts them into FilterDatabase in batches of 128 from a background
/// loop started by the constructor.
/// </summary>
public sealed class IpLogQueue : IDisposable
{
    private readonly ConcurrentQueue<IpLogEntry> _queue = new();
    private readonly FilterDatabase _db;
    private readonly CancellationTokenSource _cts = new();
    private readonly Task _worker;
    /// <summary>
    /// Counts queued entries. It is decremented when an entry moves into a batch, not when the
    /// batch is saved.
    /// </summary>
    private int _pending;
    public const int SoftCap = 8000;
    public const int BatchSize = 128;

    public IpLogQueue(FilterDatabase db)
    {
        _db = db;
        _worker = Task.Run(FlushLoop);
    }

    public int PendingCount => Volatile.Read(ref _pending);

    public void Enqueue(IpLogEntry entry)
    {
        // At 8000 pending, an allow entry is dropped but a block entry is still taken, so the
        // count can exceed SoftCap.
        if (PendingCount >= SoftCap && !string.Equals(entry.Action, "block", StringComparison.OrdinalIgnoreCase))
            return;
        _queue.Enqueue(entry);
        Interlocked.Increment(ref _pending);
    }

    private async Task FlushLoop()
    {
        var batch = new List<IpLogEntry>(BatchSize);
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                // A batch whose insert failed stays and is tried again on the next pass.
                while (batch.Count < BatchSize && _queue.TryDequeue(out var e))
                {
                    batch.Add(e);
                    Interlocked.Decrement(ref _pending);
                }

                if (batch.Count > 0)
                {
                    _db.InsertIpLogs(batch);
                    batch.Clear();
                }
                else
                    await Task.Delay(400, _cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
                // This pause ignores the token, so Dispose can wait up to a second longer.
                await Task.Delay(1000).ConfigureAwait(false);
            }
        }

        // After cancellation, the remaining entries and any kept batch are written in one call of
        // any size. A failure there is discarded.
        while (_queue.TryDequeue(out var e))
        {
            batch.Add(e);
            Interlocked.Decrement(ref _pending);
        }
        if (batch.Count > 0)
        {
            try { _db.InsertIpLogs(batch); } catch { }
        }
    }

    public static string? TryGetProcessName(int pid)
    {
        try
        {
            // Returns null when the process has exited or cannot be read.
            return System.Diagnostics.Process.GetProcessById(pid).ProcessName;
        }
        catch
        {
            return null;
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        // Waits up to two seconds for the final flush before disposing the token source.
        try { _worker.Wait(2000); } catch { }
        _cts.Dispose();
    }
}
