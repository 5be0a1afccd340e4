/*
 * Maintains two marker-delimited sections of the Windows hosts file. One points blocked domains at
 * loopback and can pin Google search hosts to SafeSearch addresses; the other pins given domains
 * to given IPs. Both writers take the same lock, read the whole file and replace only their own
 * section, so lines outside the markers are kept. They skip the write when the result differs only
 * in line endings or surrounding whitespace. Domains in the never-sinkhole list or matched by
 * VpnDpiPresets are filtered out before loopback entries are built, and after a real change the
 * DNS cache is flushed, either at once or at most once a minute.
 */
using System.Runtime.InteropServices;
using System.Text;
using MelroZo.WebFilter.Core.Vpn;

namespace MelroZo.WebFilter.Core.BlockPage;

/// <summary>
/// HOSTS tarafı: engellenen domainler 127.0.0.1/::1'e yönlenir.
/// Bilinen-meşru alanlara (Discord/Roblox) ASLA sinkhole yapılmaz.
/// </summary>
public static class HostsFileBlocker
{
    /// <summary>
    /// These markers delimit the sinkhole section and the DPI markers delimit the pin section;
    /// neither pair is a substring of the other, so each section is found independently.
    /// </summary>
    private const string BeginMark = "# MELROZO-WEBFILTER-BEGIN";
    private const string EndMark = "# MELROZO-WEBFILTER-END";
    private const string DpiBeginMark = "# MELROZO-DPI-DNS-BEGIN";
    private const string DpiEndMark = "# MELROZO-DPI-DNS-END";

    /// <summary>
    /// Serializes every read-modify-write of the hosts file in this process, so the two sections
    /// cannot overwrite each other's edits.
    /// </summary>
    private static readonly object WriteGate = new();

    /// <summary>
    /// IsNeverSinkhole matches these exactly or as a dot suffix, so subdomains are covered too.
    /// </summary>
    private static readonly string[] NeverSinkholeSuffixes =
    [
        // Discord
        "discord.com", "discord.gg", "discordapp.com", "discordapp.net",
        "discord.media", "discordcdn.com", "discord.co", "discord.gift", "discordstatus.com",
        // Roblox's own domains/CDNs: sinkholing them breaks the game's launcher/CDN.
        "roblox.com", "roblox.com.tr", "rbxcdn.com", "rbx.com",
        "robloxlabs.com", "simulpong.com", "roblox.qq.com",
    ];

    public static string HostsPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.System),
        "drivers", "etc", "hosts");

    /// <summary>
    /// Ayrı bölüm: bilinen DPI domainlerini verilen IP'lere pinler. Liste boşsa bölüm kaldırılır.
    /// </summary>
    public static void ApplyDpiDnsPins(IReadOnlyList<(string Ip, string Domain)> pins)
    {
        lock (WriteGate)
        {
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine(DpiBeginMark);
                // Sorting by domain, ignoring case, makes the same pin set always produce the same
                // text, so the unchanged-content check can skip the write.
                foreach (var (ip, domain) in pins.OrderBy(p => p.Domain, StringComparer.OrdinalIgnoreCase))
                    sb.Append(ip).Append(' ').AppendLine(domain);
                sb.AppendLine(DpiEndMark);
                // An empty list passes an empty block, which removes the section including its
                // markers; a non-empty one triggers an immediate cache flush.
                WriteMarked(DpiBeginMark, DpiEndMark, pins.Count == 0 ? "" : sb.ToString(), forceFlush: true);
            }
            catch { /* hosts kilitli/salt-okunur — DNS pin best-effort */ }
        }
    }

    /// <summary>
    /// <paramref name="blockedDomains"/> alan adı + www eşi (sinkhole). Motor kapalıysa
    /// yalnız bizim işaretli bölüm boşaltılır; el yapımı girişler kalır.
    /// </summary>
    public static void Apply(IEnumerable<string> blockedDomains, bool engineEnabled, bool forceGoogleSafeSearch = false)
    {
        lock (WriteGate)
        {
            try
            {
                // NormalizeDomains already drops never-sinkhole names; this filter applies the
                // same check to the expanded list.
                var incomingNormalized = NormalizeDomains(blockedDomains)
                    .Where(d => !IsNeverSinkhole(d))
                    .ToList();
                // With the engine off the list is emptied, but BuildBlock still emits markers and
                // header, so the section stays with no entries.
                IReadOnlyList<string> domainsForWrite = engineEnabled ? incomingNormalized : Array.Empty<string>();

                // SafeSearch pinning is written only while the engine is enabled.
                var block = BuildBlock(domainsForWrite, forceGoogleSafeSearch: forceGoogleSafeSearch && engineEnabled);

                var content = File.Exists(HostsPath) ? File.ReadAllText(HostsPath) : "";
                var newContent = ReplaceMarkedSection(content, block);

                // Bölüm etrafındaki "\n"/"\r\n" farkı change-detect'i tetiklemesin.
                if (string.Equals(NormalizeNewlines(content), NormalizeNewlines(newContent), StringComparison.Ordinal))
                    return;

                // Tek seferlik yedek (.bak varsa dokunma).
                try
                {
                    // Made only if no backup exists, so later writes never replace it; only this
                    // method creates it.
                    var bak = HostsPath + ".melrozo.bak";
                    if (!File.Exists(bak)) File.Copy(HostsPath, bak, overwrite: false);
                }
                catch { /* yedek yazılamasa bile yazmayı kesmiyoruz */ }

                // Written as UTF-8 without a byte order mark.
                File.WriteAllText(HostsPath, newContent, new UTF8Encoding(false));
                // Throttled flush: at most one ipconfig run per minute.
                FlushDns();
            }
            catch { /* hosts kilitli/salt-okunur — bir sonraki döngüde tekrar dener */ }
        }
    }

    /// <summary>
    /// Belirli bir BEGIN/END markerı arasını newBlock ile değiştirir; bölüm yoksa sona ekler.
    /// Bölüm dışındaki içerik korunur; sadece marker'lı alan tekrar yazılır.
    /// </summary>
    private static void WriteMarked(string begin, string end, string newBlock, bool forceFlush)
    {
        // Same read, compare and write steps as Apply, but with caller-chosen markers and no
        // backup.
        var content = File.Exists(HostsPath) ? File.ReadAllText(HostsPath) : "";
        var newContent = ReplaceMarked(content, begin, end, newBlock);
        if (string.Equals(NormalizeNewlines(content), NormalizeNewlines(newContent), StringComparison.Ordinal))
            return;
        File.WriteAllText(HostsPath, newContent, new UTF8Encoding(false));
        // forceFlush calls the resolver API directly and ignores the one-minute throttle.
        if (forceFlush)
            FlushDnsNow();
        else
            FlushDns();
    }

    /// <summary>content içindeki ``begin``...``end`` arasını newBlock ile değiştir; marker yoksa
    /// dosya sonuna append et (mevcut içerik başka yöneticilerin host'larını korur).</summary>
    private static string ReplaceMarked(string content, string beginMark, string endMark, string newBlock)
    {
        var b = content.IndexOf(beginMark, StringComparison.Ordinal);
        var e = content.IndexOf(endMark, StringComparison.Ordinal);
        // A section counts only if END is found after BEGIN. Example: text A, CRLF, BEGIN, x, END,
        // CRLF, B with an empty block gives head A and tail B and returns A, CRLF, B, CRLF.
        if (b >= 0 && e > b)
        {
            e += endMark.Length;
            while (e < content.Length && content[e] is '\r' or '\n') e++;
            // Whitespace around the section is trimmed so repeated rewrites do not pile up blank
            // lines.
            var head = content[..b].TrimEnd();
            var tail = content[e..].TrimStart();
            if (string.IsNullOrEmpty(newBlock))
                return (head + "\r\n" + tail).Trim() + "\r\n";
            return head + "\r\n" + newBlock.TrimEnd() + "\r\n" + tail;
        }
        // No section and nothing to write returns the content unchanged; otherwise the block is
        // appended after one blank line, or becomes the whole file if it was empty.
        if (string.IsNullOrEmpty(newBlock)) return content;
        var baseText = content.TrimEnd();
        if (baseText.Length == 0) return newBlock;
        return baseText + "\r\n\r\n" + newBlock;
    }

    /// <summary>
    /// Empties the sinkhole section, whose markers remain; the DPI pin section is not affected.
    /// </summary>
    public static void Clear() => Apply(Array.Empty<string>(), engineEnabled: false);

    private static bool IsNeverSinkhole(string host)
    {
        var h = (host ?? "").Trim().ToLowerInvariant().TrimEnd('.');
        if (h.StartsWith("www.", StringComparison.Ordinal)) h = h[4..];

        if (VpnDpiPresets.MatchesSuffix(h, VpnDpiPresets.DiscordSuffixes)) return true;

        foreach (var suffix in NeverSinkholeSuffixes)
        {
            // Dot-suffix match: with rbx.com listed, cdn.rbx.com matches but xrbx.com does not.
            if (h == suffix || h.EndsWith("." + suffix, StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    private static IReadOnlyList<string> NormalizeDomains(IEnumerable<string> raw)
    {
        // Apex + www aynı anda.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var d in raw)
        {
            var s = (d ?? "").Trim().ToLowerInvariant().TrimEnd('.');
            if (s.Length is 0) continue;
            // A wildcard prefix is reduced to its base, so *.example.com yields only example.com
            // and its www form.
            if (s.StartsWith("*.")) s = s[2..];
            if (s.StartsWith("http://")) s = s[7..];
            if (s.StartsWith("https://")) s = s[8..];
            var slash = s.IndexOf('/');
            if (slash >= 0) s = s[..slash];
            if (s.StartsWith("www.", StringComparison.Ordinal)) s = s[4..];

            // Names that end up empty or contain a space are skipped.
            if (s.Length is 0 || s.Contains(' ') || IsNeverSinkhole(s)) continue;
            set.Add(s);
            set.Add("www." + s);
        }
        // The set ignores case and drops duplicates; the ordinal sort keeps the output order
        // stable between runs.
        return set.OrderBy(x => x, StringComparer.Ordinal).ToList();
    }

    // Google Arama SafeSearch: ForceGoogleSafeSearch ile URL rewrite yerine Google arama
    // host'ları forcesafesearch.google.com IP'lerine pinlenir; URL rewrite yok, captcha yok.
    // 216.239.38.120 / 2001:4860:4802:32::78 = forcesafesearch.google.com IPv4 / IPv6.
    private const string GoogleSafeSearchV4 = "216.239.38.120";
    private const string GoogleSafeSearchV6 = "2001:4860:4802:32::78";
    private static readonly string[] GoogleSafeSearchHosts =
    [
        "www.google.com", "google.com",
        "www.google.com.tr", "google.com.tr",
        "www.google.co.uk", "google.co.uk",
        "www.google.de", "google.de",
        "www.google.fr", "google.fr",
        "www.google.nl", "google.nl",
        "www.google.ru", "google.ru",
        "www.google.com.ua", "google.com.ua",
        "ipv6.google.com", "ipv6.google.com.tr",
    ];

    /// <summary>
    /// Exact match ignoring case against the fixed list; subdomains not listed do not match.
    /// </summary>
    private static bool IsGoogleSafeSearchHost(string d)
    {
        foreach (var h in GoogleSafeSearchHosts)
        {
            if (string.Equals(d, h, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    private static string BuildBlock(IReadOnlyList<string> domains, bool forceGoogleSafeSearch)
    {
        var sb = new StringBuilder();
        // Markers and the header line are always written, even with no domains.
        sb.AppendLine(BeginMark);
        sb.AppendLine("# MelroZo Web Filtre — otomatik; elle degistirmeyin");
        foreach (var d in domains)
        {
            // SafeSearch açıkken Google host'ları zaten SafeSearch IP'sine pinleniyor;
            // aynı host'u ayrıca sinkhole'a yazma.
            if (forceGoogleSafeSearch && IsGoogleSafeSearchHost(d)) continue;
            // 127.0.0.1 (IPv4) + ::1 (IPv6) — Chrome happy-eyeballs ikisini de dener.
            sb.Append("127.0.0.1 ").AppendLine(d);
            sb.Append("::1 ").AppendLine(d);
        }
        // Each of the 18 listed hosts is pinned to both SafeSearch addresses, 36 lines, in place
        // of the loopback lines skipped above.
        if (forceGoogleSafeSearch)
        {
            sb.AppendLine("# Google SafeSearch (forcesafesearch) — captcha yapan Chrome URL rewrite yerine");
            foreach (var host in GoogleSafeSearchHosts)
            {
                sb.Append(GoogleSafeSearchV4).Append(' ').AppendLine(host);
                sb.Append(GoogleSafeSearchV6).Append(' ').AppendLine(host);
            }
        }
        sb.AppendLine(EndMark);
        return sb.ToString();
    }

    /// <summary>
    /// Unlike ReplaceMarked, this always inserts the block, uses Environment.NewLine, and relies on
    /// the block's own trailing newline before the tail.
    /// </summary>
    private static string ReplaceMarkedSection(string content, string newBlock)
    {
        var b = content.IndexOf(BeginMark, StringComparison.Ordinal);
        var e = content.IndexOf(EndMark, StringComparison.Ordinal);
        if (b >= 0 && e > b)
        {
            e += EndMark.Length;
            while (e < content.Length && (content[e] == '\r' || content[e] == '\n')) e++;
            var head = content[..b].TrimEnd();
            var tail = content[e..].TrimStart();
            // When the section starts the file, head is empty and the result begins with a
            // newline; NormalizeNewlines trims it away in the change check.
            return head + Environment.NewLine + newBlock + tail;
        }
        var baseText = content.TrimEnd();
        if (baseText.Length == 0) return newBlock;
        return baseText + Environment.NewLine + Environment.NewLine + newBlock;
    }

    /// <summary>
    /// CRLF and lone CR become LF and both ends are trimmed, so comparisons ignore line-ending
    /// style and surrounding whitespace.
    /// </summary>
    private static string NormalizeNewlines(string s) => s.Replace("\r\n", "\n").Replace('\r', '\n').Trim();

    /// <summary>
    /// Win32 resolver-cache flush; its return value is ignored.
    /// </summary>
    [DllImport("dnsapi.dll")]
    private static extern uint DnsFlushResolverCache();

    private static void FlushDnsNow()
    {
        try { DnsFlushResolverCache(); }
        catch { /* dnsapi yoksa / erişilemiyorsa best-effort */ }
        // Recording the time here also holds back throttled flushes for the next minute.
        Interlocked.Exchange(ref _lastFlushDnsTicks, Environment.TickCount64);
    }

    /// <summary>
    /// Milliseconds from TickCount64 at the last flush; it starts at 0, so a throttled call is
    /// skipped only within the first minute after boot.
    /// </summary>
    private static long _lastFlushDnsTicks;

    private static void FlushDns()
    {
        // Her hosts değişiminden sonra çağrılıyor; en fazla dakikada bir.
        var now = Environment.TickCount64;
        // Interlocked read and exchange keep the 64-bit timestamp whole across threads.
        if (now - Interlocked.Read(ref _lastFlushDnsTicks) < 60_000) return;
        Interlocked.Exchange(ref _lastFlushDnsTicks, now);
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "ipconfig",
                Arguments = "/flushdns",
                CreateNoWindow = true,
                UseShellExecute = false,
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
            };
            // ipconfig runs in the background without being awaited; disposing only releases the
            // process handle.
            System.Diagnostics.Process.Start(psi)?.Dispose();
        }
        catch { /* /flushdns olmazsa yalnız cache bekler */ }
    }
}
