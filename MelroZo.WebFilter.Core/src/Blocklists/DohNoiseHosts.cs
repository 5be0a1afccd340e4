/*
 * Recognizes known DNS-over-HTTPS endpoint hosts by exact or subdomain match after normalizing the
 * host. All exposes the same suffix array to callers that need the list itself.
 */
namespace MelroZo.WebFilter.Core.Blocklists;

/// <summary>Known DoH/DNS endpoint hosts.</summary>
public static class DohNoiseHosts
{
    private static readonly string[] Suffixes =
    [
        "dns.google", "dns.google.com",
        "chrome.cloudflare-dns.com", "mozilla.cloudflare-dns.com", "cloudflare-dns.com",
        "dns.quad9.net", "doh.opendns.com", "doh.dns.sb", "dns.nextdns.io",
        "dns.adguard.com", "family.cloudflare-dns.com", "security.cloudflare-dns.com",
    ];

    public static IReadOnlyList<string> All => Suffixes;

    public static bool IsNoise(string host)
    {
        if (string.IsNullOrWhiteSpace(host)) return false;
        var h = host.Trim().ToLowerInvariant().TrimEnd('.');
        if (h.StartsWith("www.", StringComparison.Ordinal)) h = h[4..];
        foreach (var s in Suffixes)
        {
            if (h == s || h.EndsWith("." + s, StringComparison.Ordinal))
                return true;
        }
        return false;
    }
}
