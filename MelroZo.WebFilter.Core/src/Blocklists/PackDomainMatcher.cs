/*
 * Reports whether a host or any of its parent domains is in the set. For example,
 * "a.b.example.com" is tested as itself, then "b.example.com", "example.com" and "com".
 */
namespace MelroZo.WebFilter.Core.Blocklists;

/// <summary>Exact and subdomain label walk (.a.b.c) against a HashSet.</summary>
public static class PackDomainMatcher
{
    public static bool Matches(string host, HashSet<string> pack)
    {
        if (pack.Count == 0 || string.IsNullOrWhiteSpace(host)) return false;
        host = host.Trim().ToLowerInvariant().TrimEnd('.');
        if (pack.Contains(host)) return true;
        // Each dot starts a candidate suffix. The tail length check skips the empty string that a
        // final dot would produce.
        for (var i = 0; i < host.Length; i++)
        {
            if (host[i] == '.')
            {
                var tail = host[(i + 1)..];
                if (tail.Length > 0 && pack.Contains(tail)) return true;
            }
        }
        return false;
    }
}
