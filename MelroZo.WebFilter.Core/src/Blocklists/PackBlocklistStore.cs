/*
 * Holds the process-wide pack blocklist as a set that Set replaces whole. Readers see whichever
 * set the volatile field currently holds. Lookups consult CriticalAllowlist first, so an allowed
 * host is never reported as blocked.
 */
namespace MelroZo.WebFilter.Core.Blocklists;

/// <summary>Static process-wide store for the pack blocklist.</summary>
public static class PackBlocklistStore
{
    private static volatile HashSet<string> _domains = new(StringComparer.OrdinalIgnoreCase);

    public static void Set(HashSet<string> domains)
    {
        // Null or empty input installs a fresh empty set. A non-empty set is kept by reference, so
        // later changes the caller makes to it are seen by lookups.
        _domains = domains != null && domains.Count > 0 ? domains : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    public static int Count => _domains.Count;

    public static bool IsBlocked(string host)
    {
        if (CriticalAllowlist.IsAllowed(host)) return false;
        return PackDomainMatcher.Matches(host ?? "", _domains);
    }

    public static (string Rule, string Category)? TryDescribe(string host)
    {
        if (string.IsNullOrWhiteSpace(host) || !IsBlocked(host)) return null;
        var h = host.Trim().ToLowerInvariant().TrimEnd('.');
        // The rule names the normalized queried host, not the pack entry that actually matched.
        return ("pack:" + h, "pack");
    }
}
