using System.Collections.Concurrent;

namespace MelroZo.WebFilter.Core.BlockPage;

/// <summary>
/// Host başına son engel nedenini saklar; yerel engel sayfası sunucusu (HTTP 18080 / HTTPS 18443)
/// yönlendirilen isteğe hangi nedenin gösterileceğini buradan okur.
/// </summary>
public sealed class BlockPageContext
{
    public sealed record Entry(string Host, string Reason, string MatchType, string Url, DateTime AtUtc);

    private const int MaxHosts = 2000;
    private readonly ConcurrentDictionary<string, Entry> _byHost = new(StringComparer.OrdinalIgnoreCase);

    public void Remember(string host, string reason, string matchType, string url)
    {
        var h = (host ?? "").Trim().TrimEnd('.').ToLowerInvariant();
        if (h.Length == 0) return;
        if (_byHost.Count >= MaxHosts) _byHost.Clear();
        _byHost[h] = new Entry(h, reason ?? "", matchType ?? "", url ?? "", DateTime.UtcNow);
    }
}
