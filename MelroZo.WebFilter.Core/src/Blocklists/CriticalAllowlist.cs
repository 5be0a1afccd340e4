using MelroZo.WebFilter.Core.Vpn;

namespace MelroZo.WebFilter.Core.Blocklists;

/// <summary>
/// Her zaman izin verilen hostlar (tam eslesme veya alt alan adi).
/// </summary>
public static class CriticalAllowlist
{
    private static readonly string[] Suffixes =
    [
        "google.com", "google.com.tr", "googleapis.com", "gstatic.com", "googleusercontent.com", "googlevideo.com",
        "youtube.com", "youtu.be", "ytimg.com", "ggpht.com", "googleadservices.com", "doubleclick.net",
        "googlesyndication.com", "google-analytics.com", "googletagmanager.com", "googletagservices.com",
        "googleoptimize.com", "googleanalytics.com", "analytics.google.com", "primis.tech", "scorecardresearch.com",
        "quantserve.com", "moatads.com", "advertising.com",
        "adsrvr.org", "adnxs.com",
        "microsoft.com", "windows.com", "office.com", "live.com", "microsoftonline.com",
        "apple.com", "icloud.com", "mzstatic.com",
        "cloudflare.com", "cloudflare-dns.com", "archive-site.example",
        "discord.com", "discord.gg", "discordapp.com", "discordapp.net", "discord.media", "discordcdn.com",
        "discord.co", "discord.gift", "discordstatus.com", "discordapp.io",
        "roblox.com", "roblox.com.tr", "rbxcdn.com", "rbx.com", "robloxlabs.com", "simulpong.com", "roblox.qq.com",
    ];

    public static bool IsAllowed(string host)
    {
        if (string.IsNullOrWhiteSpace(host)) return false;
        // Trimming the trailing dot lets a fully qualified name like "mail.google.com." match like
        // its plain form.
        var h = host.Trim().ToLowerInvariant().TrimEnd('.');
        if (h == "localhost" || h == "127.0.0.1") return true;
        if (VpnDpiPresets.MatchesSuffix(h, VpnDpiPresets.DiscordSuffixes)) return true;
        foreach (var s in Suffixes)
        {
            // The leading dot stops "notgoogle.com" from matching "google.com", while
            // "mail.google.com" does match.
            if (h == s || h.EndsWith("." + s, StringComparison.Ordinal))
                return true;
        }
        return false;
    }
}
