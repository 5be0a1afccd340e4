/*
 * Turns a policy into active filtering state: it cleans up the blocked-site list, merges in fixed
 * host lists, then either saves everything to the database and rebuilds the engine from it, or
 * hands the engine a snapshot built in memory. Both paths then push the same system-level
 * settings: hosts file, DoH hardening, browser keyword and family policies, extension install, and
 * the DNS and IPv6 lock configs. A single static lock covers the whole sequence, so two
 * applications never interleave.
 */
using MelroZo.WebFilter.Contracts;
using MelroZo.WebFilter.Core.BlockPage;
using MelroZo.WebFilter.Core.Blocklists;
using MelroZo.WebFilter.Core.Data;
using MelroZo.WebFilter.Core.Rules;
using MelroZo.WebFilter.Core.Vpn;

namespace MelroZo.WebFilter.Core;

public static class PolicyApplier
{
    /// <summary>
    /// Shared by both Apply overloads, so a second caller waits until the first has finished its
    /// database writes and system changes.
    /// </summary>
    private static readonly object ApplyGate = new();

    /// <summary>
    /// Passes no database, so the engine gets its rules directly and nothing is persisted.
    /// </summary>
    public static void Apply(RuleEngine engine, PolicyDto policy, string? extensionServerUrl = null) =>
        Apply(null, engine, policy, extensionServerUrl);

    public static void Apply(FilterDatabase? db, RuleEngine engine, PolicyDto policy, string? extensionServerUrl = null)
    {
        lock (ApplyGate)
        {
            ApplyUnlocked(db, engine, policy, extensionServerUrl);
        }
    }

    private static void ApplyUnlocked(
        FilterDatabase? db,
        RuleEngine engine,
        PolicyDto policy,
        string? extensionServerUrl)
    {
        var blockedDomains = ExpandBlockedSites(policy.BlockedSites ?? [])
            .Concat(DohNoiseHosts.All)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Discord and Roblox preset hosts are always allowed, whatever the policy says; Distinct
        // keeps the first spelling it meets.
        var allowedDomains = (policy.AllowedSites ?? [])
            .Concat(VpnAppPresets.Discord)
            .Concat(VpnAppPresets.Roblox)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var keywords = policy.Keywords ?? [];

        // Politika uygulanırken VPN rezidüvlerini kapat
        try { VpnDpiState.ForceOff(); } catch { /* sessiz */ }
        // The same preset hosts also bypass keyword inspection; a failure here is swallowed so the
        // rest of the policy still applies.
        try
        {
            KeywordBlockStore.SetExtraInspectBypass(
                VpnAppPresets.Discord.Concat(VpnAppPresets.Roblox));
        }
        catch { /* sessiz */ }

        // URL keyword blocking needs both the engine switch and the content-filter switch.
        bool engineOn = policy.EngineEnabled && policy.ContentFilterEnabled;
        bool quic = policy.BlockQuicUdp443;
        // The keyword threshold is fixed at 1 here rather than taken from the policy, and both
        // paths store it.
        const int threshold = 1;
        // SafeSearch is forced only when all three flags are set.
        bool forceSafeSearch = policy.EngineEnabled && policy.BrowserFamilyFilterEnabled && policy.BrowserForceSafeSearch;

        // With a database, rules are saved first and the engine is rebuilt from the stored rows at
        // the end, so it sees the same Enabled filtering as any later reload.
        if (db is not null)
        {
            db.ReplaceAllSites(true, allowedDomains);
            db.ReplaceAllSites(false, blockedDomains);
            db.ReplaceAllKeywords(
                keywords.Select(k => new FilterDatabase.KeywordDtoLike(k.Keyword, k.Weight)));
            // Negative activation seconds are clamped to 0 and log retention to at least 1 day, so
            // -5 becomes 0 and 0 days becomes 1.
            db.SaveSettings(new AppSettings
            {
                KeywordThreshold = threshold,
                UploadLimitBps = policy.UploadLimitBps,
                DownloadLimitBps = policy.DownloadLimitBps,
                LimitActivationSeconds = Math.Max(0, policy.LimitActivationSeconds),
                LogRetentionDays = Math.Max(1, policy.LogRetentionDays),
                BlockQuicUdp443 = quic,
                EngineEnabled = policy.EngineEnabled,
                ContentFilterEnabled = policy.ContentFilterEnabled,
                KeywordBlockDefault = policy.KeywordBlockDefault,
                ShowNotifications = policy.ShowNotifications
            });
            HostsFileBlocker.Apply(blockedDomains, policy.EngineEnabled, forceSafeSearch);
            DohHardening.Apply();
            BrowserUrlKeywordPolicy.Apply(keywords.Select(k => (k.Keyword, k.Weight)), engineOn, false);
            ApplyFamilyFilter(policy);
            ApplyBrowserExtension(policy, extensionServerUrl);
            ApplyDnsLockConfig(policy);
            ApplyIpv6LockConfig(policy);
            // This runs last so the engine reads back exactly what was just saved.
            new RuleReloader(db, engine).Reload();
            return;
        }

        // This snapshot has no log-retention or KeywordBlockDefault values, and its blocked-IP set
        // starts empty.
        engine.Replace(new RuleSnapshot
        {
            AllowedDomains = allowedDomains,
            BlockedDomains = blockedDomains,
            Keywords = keywords.Select(k => (k.Keyword, k.Weight)).ToList(),
            BlockedIps = new HashSet<string>(StringComparer.OrdinalIgnoreCase),
            Settings = new AppSettingsSnapshot
            {
                KeywordThreshold = threshold,
                UploadLimitBps = policy.UploadLimitBps,
                DownloadLimitBps = policy.DownloadLimitBps,
                LimitActivationSeconds = Math.Max(0, policy.LimitActivationSeconds),
                BlockQuicUdp443 = quic,
                EngineEnabled = policy.EngineEnabled,
                ContentFilterEnabled = policy.ContentFilterEnabled,
                ShowNotifications = policy.ShowNotifications
            }
        });
        HostsFileBlocker.Apply(blockedDomains, policy.EngineEnabled, forceSafeSearch);
        DohHardening.Apply();
        BrowserUrlKeywordPolicy.Apply(keywords.Select(k => (k.Keyword, k.Weight)), engineOn, false);
        ApplyFamilyFilter(policy);
        ApplyBrowserExtension(policy, extensionServerUrl);
        ApplyDnsLockConfig(policy);
        ApplyIpv6LockConfig(policy);
    }

    private static void ApplyFamilyFilter(PolicyDto policy)
    {
        // The options are passed even when the filter is disabled; the enabled flag decides
        // whether they apply.
        var enabled = policy.EngineEnabled && policy.BrowserFamilyFilterEnabled;
        BrowserFamilyFilter.Apply(enabled, new BrowserFamilyFilter.Options
        {
            ForceSafeSearch = policy.BrowserForceSafeSearch,
            ForceYoutubeRestrict = policy.BrowserForceYoutubeRestrict,
            BlockIncognito = policy.BrowserBlockIncognito,
            SafeBrowsing = policy.BrowserSafeBrowsing,
            BlockDoh = policy.BrowserBlockDoh
        });
    }

    private static void ApplyBrowserExtension(PolicyDto policy, string? extensionServerUrl)
    {
        // The extension is force-installed only when both the engine and the extension flag are
        // on.
        var extensionRequested = policy.EngineEnabled && policy.BrowserExtensionEnabled;
        BrowserExtensionPolicy.ApplyForceInstall(extensionRequested);
    }

    private static void ApplyDnsLockConfig(PolicyDto policy)
    {
        // The preset is resolved first. For "custom" in any letter case, both addresses are
        // replaced by normalized policy values, with the literals as fallbacks.
        var (primary, secondary) = SystemDnsLock.ResolvePreset(policy.DnsPreset, policy.DnsPrimary, policy.DnsSecondary);
        if (string.Equals(policy.DnsPreset, "custom", StringComparison.OrdinalIgnoreCase))
        {
            primary = SystemDnsLock.NormalizeIp(policy.DnsPrimary, "1.1.1.3");
            secondary = SystemDnsLock.NormalizeIp(policy.DnsSecondary, "1.0.0.3");
        }

        // The lock is wanted only when the engine is on as well.
        var wanted = policy.EngineEnabled && policy.DnsLockEnabled;
        var previous = SystemDnsLock.LoadConfig();
        // Google pasifleştirmesi artık yapılmıyor — kilit kapanınca yalnız DHCP bırak
        var passiveActive = false;
        bool releaseToDhcp;
        bool dhcpReleased;
        // If the lock is wanted, both DHCP flags are cleared. If it is not wanted and an earlier
        // run already released to DHCP, that stays recorded. Otherwise a release is requested only
        // if something was active before; for example, previous Enabled=true gives
        // ReleaseToDhcp=true and DhcpReleased=false.
        if (wanted)
        {
            releaseToDhcp = false;
            dhcpReleased = false;
        }
        else if (previous.DhcpReleased)
        {
            releaseToDhcp = false;
            dhcpReleased = true;
        }
        else
        {
            var shouldRelease = previous.Enabled || previous.PassiveGoogleApplied || previous.ReleaseToDhcp;
            releaseToDhcp = shouldRelease;
            dhcpReleased = !shouldRelease;
        }

        // This method only writes the config; it changes no adapter. A null preset is stored as
        // "cloudflare_family".
        SystemDnsLock.SaveConfig(new SystemDnsLock.Config
        {
            Enabled = wanted,
            Primary = primary,
            Secondary = secondary,
            Preset = policy.DnsPreset ?? "cloudflare_family",
            PassiveGoogleApplied = passiveActive,
            ReleaseToDhcp = releaseToDhcp,
            DhcpReleased = dhcpReleased,
        });
    }

    private static void ApplyIpv6LockConfig(PolicyDto policy)
    {
        // IPv6 is marked disabled only while the engine is on.
        var disable = policy.EngineEnabled && policy.Ipv6Disabled;
        SystemIpv6Lock.SaveConfig(new SystemIpv6Lock.Config { Disabled = disable });
    }

    private static IEnumerable<string> ExpandBlockedSites(IEnumerable<string> sites)
    {
        // "youtube" içeren bir alan girilince yaygın YouTube alanları da eklenir.
        foreach (var raw in sites)
        {
            var domain = raw.Trim().ToLowerInvariant();
            if (domain.Length == 0) continue;
            if (domain.StartsWith("http://")) domain = domain[7..];
            if (domain.StartsWith("https://")) domain = domain[8..];
            var slash = domain.IndexOf('/');
            if (slash >= 0) domain = domain[..slash];
            domain = domain.TrimEnd('.');
            if (domain.StartsWith("www.", StringComparison.Ordinal)) domain = domain[4..];
            if (domain.Length == 0) continue;

            yield return domain;

            // Any domain containing "youtube", or exactly "youtu.be", adds the fixed YouTube host
            // set. The caller's Distinct removes the duplicates this creates.
            if (!domain.Contains("youtube", StringComparison.Ordinal) && domain != "youtu.be") continue;
            yield return "youtube.com";
            yield return "www.youtube.com";
            yield return "m.youtube.com";
            yield return "youtu.be";
            yield return "youtube-nocookie.com";
            yield return "googlevideo.com";
            yield return "ytimg.com";
            yield return "yt3.ggpht.com";
            yield return "ggpht.com";
        }
    }
}
