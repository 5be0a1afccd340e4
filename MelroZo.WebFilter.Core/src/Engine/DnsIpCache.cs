/*
 * Keeps an in-memory map from IP address to domain name and mirrors new pairs to FilterDatabase in
 * the background. Put writes the map at once and queues the pair for saving, and TryGet reads it
 * and expires entries lazily. The constructor starts two tasks. PersistLoop trims the map and
 * writes queued pairs in batches of up to 64, and WarmFromDb preloads recent rows from the
 * database. Dispose stops the loop, then writes up to 500 still-queued pairs itself.
 */
using System.Collections.Concurrent;
using MelroZo.WebFilter.Core.Data;

namespace MelroZo.WebFilter.Core.Engine;

/// <summary>
/// IP → domain eşleştirmesi: DNS cevapları + TLS SNI. Engel sayfası ve loglar için;
/// DoH IP'lerinden gelen (dns.google vb.) reverse lookup ile düzeltilemez.
/// </summary>
public sealed class DnsIpCache : IDisposable
{
    /// <summary>
    /// The lifetime slides: each TryGet hit and each Put resets the touch time, so an entry expires
    /// only after six hours with no read or rewrite.
    /// </summary>
    public static readonly TimeSpan Ttl = TimeSpan.FromHours(6);
    /// <summary>
    /// A soft limit: the map can grow past it between PersistLoop passes, which trim it.
    /// </summary>
    public const int MaxEntries = 12000;
    /// <summary>
    /// Once this many pairs wait to be saved, Put stops queueing them, though the map still takes
    /// them. WarmFromDb also loads this many rows.
    /// </summary>
    public const int MaxPendingWrites = 4000;

    private readonly FilterDatabase _db;
    private readonly CancellationTokenSource _cts = new();
    private readonly Task _persistTask;
    private readonly ConcurrentDictionary<string, Entry> _byIp = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentQueue<(string Domain, string Ip)> _pendingWrite = new();

    public DnsIpCache(FilterDatabase db)
    {
        _db = db;
        _persistTask = Task.Run(PersistLoop);
        _ = Task.Run(WarmFromDb);
    }

    public string? TryGet(string? ip)
    {
        if (string.IsNullOrWhiteSpace(ip))
            return null;
        if (!_byIp.TryGetValue(ip, out var entry))
            return null;
        // Expired entries are removed here on read. Nothing else sweeps them except the size trim.
        if (DateTime.UtcNow.Ticks - entry.TouchedUtcTicks > Ttl.Ticks)
        {
            _byIp.TryRemove(ip, out _);
            return null;
        }

        entry.TouchedUtcTicks = DateTime.UtcNow.Ticks;
        return entry.Domain;
    }

    public void Put(string? domain, string? ip)
    {
        // The domain is normalized before storing, but the IP text is kept exactly as given.
        domain = FilterDatabase.NormalizeDomain(domain ?? "");
        if (string.IsNullOrWhiteSpace(domain) || string.IsNullOrWhiteSpace(ip))
            return;

        _byIp[ip] = new Entry
        {
            Domain = domain,
            TouchedUtcTicks = DateTime.UtcNow.Ticks
        };

        if (_pendingWrite.Count < MaxPendingWrites)
            _pendingWrite.Enqueue((domain, ip));
    }

    private void WarmFromDb()
    {
        try
        {
            // Warmed rows get the current time, so each gets a full TTL. Any exception is
            // swallowed and just leaves the cache cold.
            foreach (var (domain, ip) in _db.GetRecentDnsCache(MaxPendingWrites))
            {
                if (_cts.IsCancellationRequested)
                    break;
                _byIp[ip] = new Entry
                {
                    Domain = domain,
                    TouchedUtcTicks = DateTime.UtcNow.Ticks
                };
            }
        }
        catch { }
    }

    private void TrimIfNeeded()
    {
        int over = _byIp.Count - MaxEntries;
        if (over <= 0)
            return;

        int removed = 0;
        // Keys go in dictionary enumeration order, not oldest first, with 500 extra for headroom.
        // With 12,600 entries, over is 600, so 1,100 keys are removed, leaving 11,500.
        foreach (var key in _byIp.Keys)
        {
            if (removed++ >= over + 500)
                break;
            _byIp.TryRemove(key, out _);
        }
    }

    private async Task PersistLoop()
    {
        var batch = new List<(string Domain, string Ip)>(64);
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                TrimIfNeeded();
                batch.Clear();
                while (batch.Count < 64 && _pendingWrite.TryDequeue(out var item))
                    batch.Add(item);

                if (batch.Count > 0)
                {
                    // A failed upsert is ignored, and the batch is cleared on the next pass, so
                    // those pairs are not retried.
                    try { _db.UpsertDnsCacheBatch(batch); } catch { }
                }
                else
                    await Task.Delay(750, _cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
            catch
            {
                // This pause ignores the token, so a cancel arriving during it is noticed only
                // afterwards.
                try { await Task.Delay(1500).ConfigureAwait(false); } catch { }
            }
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        // Gives the loop up to 1.5 seconds to finish before the remaining queue is drained here.
        try { _persistTask.Wait(1500); } catch { }
        var tail = new List<(string, string)>();
        while (_pendingWrite.TryDequeue(out var old) && tail.Count < 500)
            tail.Add(old);
        if (tail.Count > 0)
        {
            try { _db.UpsertDnsCacheBatch(tail); } catch { }
        }
        _cts.Dispose();
    }

    private sealed class Entry
    {
        public required string Domain;
        /// <summary>
        /// This field is mutable so TryGet can refresh an entry in place without replacing it.
        /// </summary>
        public long TouchedUtcTicks;
    }
}
