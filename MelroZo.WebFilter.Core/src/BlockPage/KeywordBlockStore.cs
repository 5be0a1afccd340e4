/*
 * Holds the keyword rules and the host bypass lists that the web filter reads. It answers three
 * questions from them: whether a URL, host or text hits a rule, whether a host is exempt from
 * content inspection, and what PAC script the browser should use. Set and SetExtraInspectBypass
 * replace whole arrays under Gate. Readers either copy fields under the same lock or hold a
 * reference to an array that is only ever replaced, never edited in place. Rules are kept
 * longest-first, so MatchInUrl, MatchInText and the generated PAC all test longer patterns before
 * shorter ones.
 */
using System.Text;
using MelroZo.WebFilter.Core.Vpn;

namespace MelroZo.WebFilter.Core.BlockPage;

public static class KeywordBlockStore
{
    private static readonly object Gate = new();
    private static (string Pattern, int MinCount)[] _rules = Array.Empty<(string, int)>();
    private static bool _enabled;
    private static bool _httpsInspect;
    private static string[] _extraBypassSuffixes = Array.Empty<string>();

    /// <summary>WinDivert yok: kapalı proxy 18080 üzerinden pack/keyword (HVCI dostu).</summary>
    private static bool _hvciPassthroughProxy;

    /// <summary>Sadece senkron döngüde statik süreçler / SSL hostları — tam gövde okuma yok.</summary>
    private static readonly string[] InspectBypassSuffixes =
    [
        // Microsoft + güncelleme + ortak altyapı
        "microsoft.com", "windowsupdate.com", "windows.com", "office.com", "office365.com", "live.com",
        "microsoftonline.com", "xbox.com", "microsoftapp.net", "msftconnecttest.com",
        // Apple
        "apple.com", "icloud.com", "mzstatic.com",
        // CA / OCSP / CRL (TLS çekirdeği — proxy inspect ile çatışmasın)
        "digicert.com", "verisign.com", "globalsign.com", "letsencrypt.org", "pki.goog",
        // Google / YouTube (gövde inspect yok; PAC'ta atlanır)
        "google.com", "google.com.tr", "youtube.com", "youtu.be", "ytimg.com", "googlevideo.com",
        "gstatic.com", "googleapis.com", "googleusercontent.com", "cloudflare-dns.com",
        // CDN / bulut
        "akamaihd.net", "akamaized.net", "edgekey.net", "amazonaws.com", "windows.net", "azure.com",
        "azureedge.net", "game-archive.example",
        // Discord — gövden inspect zaman aşımına yol açıyordu; statik host atlanır
        "discord.com", "discord.gg", "discordapp.com", "discordapp.net", "discord.media",
        "discordcdn.com", "discord.co", "discord.gift", "discordstatus.com",
        // Roblox / CDN — yoğun segment/API trafiği; MITM+inspect kopmaya ve oyun takılmasına yol açıyordu
        "roblox.com", "roblox.com.tr", "rbxcdn.com", "rbx.com", "robloxlabs.com", "simulpong.com",
        "roblox.qq.com",
    ];

    /// <summary>Kural listesini günceller.</summary>
    public static void Set(IEnumerable<(string Keyword, int MinCount)> keywords, bool engineEnabled, bool httpsContentInspect = false)
    {
        // Each keyword is normalized and its MinCount is raised to at least 1. Patterns shorter
        // than 2 characters are dropped, and duplicates are merged by keeping the smallest
        // MinCount. For example ("Kumar", 3) and ("kumar!", 1) both become "kumar" and merge into
        // ("kumar", 1).
        var list = keywords
            .Select(k => (Pattern: Normalize(k.Keyword), MinCount: Math.Max(1, k.MinCount)))
            .Where(k => k.Pattern.Length >= 2)
            .GroupBy(k => k.Pattern, StringComparer.OrdinalIgnoreCase)
            .Select(g => (g.Key, g.Min(x => x.MinCount)))
            .OrderByDescending(k => k.Key.Length)
            .ToArray();
        lock (Gate)
        {
            _rules = list;
            // The engine only counts as enabled when at least one rule survived, and HTTPS
            // inspection needs the engine enabled. So an empty list switches both off even if the
            // caller asked for them.
            _enabled = engineEnabled && list.Length > 0;
            _httpsInspect = _enabled && httpsContentInspect;
        }
    }

    /// <summary>Eski imza: tüm kurallar tek seferlik eşleşir.</summary>
    public static void Set(IEnumerable<string> keywords, bool engineEnabled)
    {
        // Every keyword gets MinCount 1, and HTTPS content inspection is forced off.
        Set(keywords.Select(k => (k, 1)), engineEnabled, false);
    }

    public static void SetHvciPassthroughProxy(bool enabled)
    {
        lock (Gate)
            _hvciPassthroughProxy = enabled;
    }

    public static bool Enabled { get { lock (Gate) return _enabled; } }

    public static bool HttpsInspectEnabled { get { lock (Gate) return _httpsInspect; } }

    /// <summary>HVCI modunda proxy yalnız pack/keyword tüneli; PAC zorunlu değil.</summary>
    public static bool HvciPassthroughProxy { get { lock (Gate) return _hvciPassthroughProxy; } }

    public static bool PacRequired
    {
        // A PAC file is needed when any of the three modes is on; the HVCI passthrough alone is
        // enough.
        get { lock (Gate) return _enabled || _httpsInspect || _hvciPassthroughProxy; }
    }

    /// <summary>Pack servisleri (Roblox, Discord…) inspect dışı — built-in listeye ekler.</summary>
    public static void SetExtraInspectBypass(IEnumerable<string> domains)
    {
        // Entries are trimmed, lowercased and stripped of leading and trailing dots. Only entries
        // with at least 3 characters and a dot are kept, deduplicated and ordered longest first. A
        // null sequence or null entries simply yield an empty list, which clears the extra bypass
        // set.
        var list = (domains ?? Enumerable.Empty<string>())
            .Select(d => (d ?? "").Trim().ToLowerInvariant().Trim('.'))
            .Where(d => d.Length >= 3 && d.Contains('.'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(d => d.Length)
            .ToArray();
        lock (Gate)
            _extraBypassSuffixes = list;
    }

    public static bool IsInspectBypassHost(string host)
    {
        // A missing or blank host is treated as bypassed, so it is never inspected.
        if (string.IsNullOrWhiteSpace(host)) return true;
        var h = host.Trim().ToLowerInvariant().TrimEnd('.');
        if (h == "127.0.0.1" || h == "localhost" || h == "::1") return true;
        if (h.StartsWith("ocsp.", StringComparison.Ordinal)) return true;
        if (h.StartsWith("crl.", StringComparison.Ordinal)) return true;
        if (VpnDpiPresets.MatchesSuffix(h, VpnDpiPresets.DiscordSuffixes)) return true;
        foreach (var root in InspectBypassSuffixes)
        {
            if (h == root || h.EndsWith("." + root, StringComparison.Ordinal))
                return true;
        }

        string[] extra;
        // Only the array reference is taken under the lock. SetExtraInspectBypass swaps in a new
        // array instead of changing the old one, so the loop below sees one consistent list.
        lock (Gate)
            extra = _extraBypassSuffixes;
        foreach (var root in extra)
        {
            if (h == root || h.EndsWith("." + root, StringComparison.Ordinal))
                return true;
        }

        return false;
    }

    public static string[] Snapshot()
    {
        lock (Gate)
            return _rules.Select(r => r.Pattern).ToArray();
    }

    public static (string Pattern, int MinCount)[] SnapshotRules()
    {
        // The shallow clone is independent of the store because the tuple elements are value types
        // holding immutable strings; callers can iterate it while Set runs.
        lock (Gate)
            return (ValueTuple<string, int>[])_rules.Clone();
    }

    /// <summary>PAC — kelime kuralları + ek servis atlama listesi. Basit indexOf zinciri.</summary>
    public static string BuildPac(int proxyPort)
    {
        (string Pattern, int MinCount)[] rules;
        bool enabled;
        bool httpsInspect;
        bool hvciPassthrough;
        string[] extraBypass;
        // All five fields are read under one lock so the script reflects a single consistent
        // configuration.
        lock (Gate)
        {
            rules = (ValueTuple<string, int>[])_rules.Clone();
            enabled = _enabled;
            httpsInspect = _httpsInspect;
            hvciPassthrough = _hvciPassthroughProxy;
            extraBypass = (string[])_extraBypassSuffixes.Clone();
        }

        var proxy = $"PROXY 127.0.0.1:{proxyPort}";

        var sb = new StringBuilder(2000);
        sb.AppendLine(hvciPassthrough
            ? "// MelroZo Web Filtre — HVCI pack/keyword (WinDivert yok)"
            : "// MelroZo Web Filtre — kelime / HTTPS icerik engeli");
        sb.AppendLine("function FindProxyForURL(url, host) {");
        sb.AppendLine("  if (!url) return 'DIRECT';");
        sb.AppendLine("  var u = url.toLowerCase();");
        sb.AppendLine("  var h = (host || '').toLowerCase();");
        // The script sends loopback hosts, dotless intranet names and the private IPv4 ranges
        // 10/8, 192.168/16 and 172.16–172.31 direct before any keyword test.
        sb.AppendLine("  if (h === '127.0.0.1' || h === 'localhost' || h === '::1') return 'DIRECT';");
        sb.AppendLine("  if (isPlainHostName(h)) return 'DIRECT';");
        sb.AppendLine("  if (/^(10\\.|192\\.168\\.|172\\.(1[6-9]|2[0-9]|3[01])\\.)/.test(h)) return 'DIRECT';");
        sb.AppendLine("  function _vipBypass(h) {");
        // This JavaScript list repeats InspectBypassSuffixes by hand, so any edit to that array
        // has to be made here as well to keep the PAC script and IsInspectBypassHost in agreement.
        sb.AppendLine("    var d = ['microsoft.com','windowsupdate.com','windows.com','office.com','office365.com',");
        sb.AppendLine("      'live.com','microsoftonline.com','xbox.com','microsoftapp.net','msftconnecttest.com',");
        sb.AppendLine("      'apple.com','icloud.com','mzstatic.com',");
        sb.AppendLine("      'digicert.com','verisign.com','globalsign.com','letsencrypt.org','pki.goog',");
        sb.AppendLine("      'google.com','google.com.tr','youtube.com','youtu.be','ytimg.com','googlevideo.com',");
        sb.AppendLine("      'gstatic.com','googleapis.com','googleusercontent.com','cloudflare-dns.com',");
        sb.AppendLine("      'akamaihd.net','akamaized.net','edgekey.net',");
        sb.AppendLine("      'amazonaws.com','windows.net','azure.com','azureedge.net','game-archive.example',");
        sb.AppendLine("      'discord.com','discord.gg','discordapp.com','discordapp.net','discord.media',");
        sb.AppendLine("      'discordcdn.com','discord.co','discord.gift','discordstatus.com',");
        sb.AppendLine("      'roblox.com','roblox.com.tr','rbxcdn.com','rbx.com','robloxlabs.com',");
        sb.AppendLine("      'simulpong.com','roblox.qq.com'");
        // Each extra domain is written with a leading comma because it follows the last built-in
        // literal.
        foreach (var ex in extraBypass)
        {
            // Built-in'i duplicate etmeyelim.
            if (InspectBypassSuffixes.Contains(ex, StringComparer.OrdinalIgnoreCase)) continue;
            sb.AppendLine($"      ,'{EscapeJs(ex)}'");
        }
        sb.AppendLine("    ];");
        sb.AppendLine("    for (var i = 0; i < d.length; i++) {");
        // substr(h.length - d.length - 1) takes the last d.length+1 characters, which gives the
        // same dot-boundary suffix test as IsInspectBypassHost.
        sb.AppendLine("      if (h === d[i] || h.substr(h.length - d[i].length - 1) === '.' + d[i]) return true;");
        sb.AppendLine("    }");
        sb.AppendLine("    if (h.indexOf('ocsp.') === 0 || h.indexOf('crl.') === 0) return true;");
        sb.AppendLine("    return false;");
        sb.AppendLine("  }");
        sb.AppendLine("  if (_vipBypass(h)) return 'DIRECT';");

        // In HVCI passthrough mode every host that is not bypassed goes to the proxy, and keyword
        // rules are not written into the script.
        if (hvciPassthrough)
        {
            sb.AppendLine($"  return '{proxy}';");
            sb.AppendLine("}");
            return sb.ToString();
        }

        if (!enabled || rules.Length == 0)
        {
            // With no active rules and HTTPS inspection off, the script ends in DIRECT after the
            // bypass checks.
            if (!httpsInspect)
            {
                sb.AppendLine("  return 'DIRECT';");
                sb.AppendLine("}");
                return sb.ToString();
            }
        }

        sb.AppendLine("  function _vipCount(u, k) {");
        sb.AppendLine("    var c = 0, i = 0;");
        // _vipCount counts non-overlapping occurrences the same way CountOccurrences does, so the
        // browser and the proxy agree on MinCount.
        sb.AppendLine("    while ((i = u.indexOf(k, i)) !== -1) { c++; i += k.length; }");
        sb.AppendLine("    return c;");
        sb.AppendLine("  }");
        foreach (var (pattern, minCount) in rules)
        {
            var k = EscapeJs(pattern);
            // Applying Math.Max again keeps a rule with MinCount 0 from becoming a test that every
            // URL passes.
            var min = Math.Max(1, minCount);
            sb.AppendLine($"  if (_vipCount(u, '{k}') >= {min}) return '{proxy}';");
            sb.AppendLine($"  if (_vipCount(h, '{k}') >= {min}) return '{proxy}';");
        }
        sb.AppendLine("  return 'DIRECT';");
        sb.AppendLine("}");
        return sb.ToString();
    }

    public static string? MatchInUrl(string url)
    {
        // A URL that is null or empty never matches.
        if (string.IsNullOrEmpty(url)) return null;
        // Min-tekrar-sayısı: bir desen min'den az tekrarlıyorsa eşleşme yok sayılır.
        var lower = url.ToLowerInvariant();
        foreach (var (pattern, minCount) in SnapshotRules())
        {
            // The first rule in the longest-first order that reaches its MinCount wins, so with
            // rules "casino" and "cas" a URL containing "casino" reports "casino".
            if (CountOccurrences(lower, pattern) >= minCount)
                return pattern;
        }
        return null;
    }

    /// <summary>
    /// host DNS/SNI, url düz metin URL alanı.
    /// - keyword-host: eşleşme yalnız sunucu adında.
    /// - keyword: URL yolunda (tam URL veya ek yol segmenti).
    /// </summary>
    public static (string Description, string Hit)? ClassifyUrlHit(string? host, string? displayUrl)
    {
        var url = displayUrl ?? "";
        var h = (host ?? "").Trim().ToLowerInvariant();
        // Null is returned only when both inputs are empty or neither matches a rule. Otherwise
        // the result is a description string plus a hit kind: "site" for a host-only match,
        // "keyword" for anything else.
        if (h.Length == 0 && url.Length == 0) return null;

        var urlPat = MatchInUrl(url);
        var hostPat = string.IsNullOrEmpty(h) ? null : MatchInUrl(h);
        if (urlPat == null && hostPat == null) return null;

        // The URL match takes priority. When only the host matched, pat is the host pattern, so
        // the equality test below is then always true.
        var pat = urlPat ?? hostPat!;
        if (hostPat != null &&
            string.Equals(hostPat, pat, StringComparison.OrdinalIgnoreCase) &&
            IsKeywordOnlyInHost(url, h, pat!))
        {
            return ($"keyword-host:{pat}", "site");
        }

        return ($"keyword:{pat}", "keyword");
    }

    private static bool IsKeywordOnlyInHost(string url, string host, string keyword)
    {
        if (string.IsNullOrEmpty(host) || string.IsNullOrEmpty(keyword))
            return false;
        var loUrl = url.ToLowerInvariant();
        var loHost = host.ToLowerInvariant();
        var rest = loUrl;
        // Only the first occurrence of the host is removed. The scheme prefixes are then deleted
        // wherever they appear, and whatever is left is searched for the keyword.
        var hostIdx = rest.IndexOf(loHost, StringComparison.Ordinal);
        if (hostIdx >= 0)
            rest = rest.Remove(hostIdx, loHost.Length);
        rest = rest.Replace("https://", "", StringComparison.Ordinal)
            .Replace("http://", "", StringComparison.Ordinal);
        return CountOccurrences(rest, keyword) == 0;
    }

    public static string? MatchInText(string text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        // Rules are stored lowercased, so lowercasing the text gives a case-insensitive match even
        // though the search is ordinal.
        var lower = text.ToLowerInvariant();
        foreach (var (pattern, minCount) in SnapshotRules())
        {
            if (CountOccurrences(lower, pattern) >= minCount)
                return pattern;
        }
        return null;
    }

    public static int CountOccurrences(string haystack, string needle)
    {
        // An empty needle counts as zero occurrences, which stops the loop from never advancing.
        if (needle.Length == 0) return 0;
        int count = 0, idx = 0;
        while ((idx = haystack.IndexOf(needle, idx, StringComparison.Ordinal)) >= 0)
        {
            count++;
            // Skipping past the whole match makes the count non-overlapping: "aaaa" contains "aa"
            // twice, not three times.
            idx += needle.Length;
        }
        return count;
    }

    private static string Normalize(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";
        var sb = new StringBuilder(raw.Length);
        foreach (var c in raw.Trim().ToLowerInvariant())
        {
            // Only letters, digits, space, hyphen, dot and underscore are kept, so "  Ka$zino! "
            // normalizes to "kazino".
            if (char.IsLetterOrDigit(c) || c is ' ' or '-' or '.' or '_')
                sb.Append(c);
        }
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Backslashes are doubled before quotes are escaped; the other order would double the
    /// backslash just added in front of each quote.
    /// </summary>
    private static string EscapeJs(string s) =>
        s.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("'", "\\'", StringComparison.Ordinal);
}
