using MelroZo.WebFilter.Core.BlockPage;

namespace MelroZo.WebFilter.Core.Vpn;

/// <summary>DPI/VPN tarafında dokunulmaması gereken servis alanları (Discord ses/CDN).</summary>
public static class VpnDpiPresets
{
    public static readonly IReadOnlyList<string> DiscordSuffixes =
    [
        "discord.com", "discord.gg", "discordapp.com", "discordapp.net", "discord.media",
        "discordcdn.com", "discord.co", "discord.gift", "discordstatus.com", "discordapp.io",
    ];

    /// <summary>host bir sonekle aynı ya da onun alt alanı mı.</summary>
    public static bool MatchesSuffix(string host, IReadOnlyList<string> suffixes)
    {
        var h = (host ?? "").Trim().ToLowerInvariant().TrimEnd('.');
        if (h.Length == 0) return false;
        foreach (var s in suffixes)
        {
            if (h == s || h.EndsWith("." + s, StringComparison.Ordinal))
                return true;
        }
        return false;
    }
}

/// <summary>Politika ile her zaman izinli uygulama alanları.</summary>
public static class VpnAppPresets
{
    public static IReadOnlyList<string> Discord => VpnDpiPresets.DiscordSuffixes;

    public static readonly IReadOnlyList<string> Roblox =
    [
        "roblox.com", "roblox.com.tr", "rbxcdn.com", "rbx.com", "robloxlabs.com", "simulpong.com", "roblox.qq.com",
    ];
}

/// <summary>DPI atlatma durumu.</summary>
public static class VpnDpiState
{
    /// <summary>DPI kalıntılarını kaldırır: hosts dosyasındaki DPI DNS pin bölümü silinir.</summary>
    public static void ForceOff() => HostsFileBlocker.ApplyDpiDnsPins([]);
}
