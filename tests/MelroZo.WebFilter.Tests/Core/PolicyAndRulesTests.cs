using MelroZo.WebFilter.Contracts;
using MelroZo.WebFilter.Core;
using MelroZo.WebFilter.Core.BlockPage;
using MelroZo.WebFilter.Core.Blocklists;
using MelroZo.WebFilter.Core.Rules;
using MelroZo.WebFilter.Core.Vpn;
using static MelroZo.WebFilter.Tests.Core.CoreTestData;

namespace MelroZo.WebFilter.Tests.Core;

[Collection("CoreStatic")]
public class PolicyAndRulesTests
{
    [Fact]
    public void ApplyPolicy_FillsDatabaseRulesKeywordsAndLockConfigs()
    {
        var db = TempDb();
        var engine = new RuleEngine();
        PolicyApplier.Apply(db, engine, new PolicyDto
        {
            EngineEnabled = true,
            ContentFilterEnabled = true,
            BlockedSites = ["https://www.YouTube.com/watch", " ", "bad.com"],
            AllowedSites = ["good.org"],
            Keywords = [new KeywordDto { Keyword = "Casino", Weight = 3 }],
            UploadLimitBps = 5000,
            LogRetentionDays = 7,
            DnsLockEnabled = true,
            DnsPreset = "cloudflare",
            Ipv6Disabled = true,
        });

        var snap = engine.Snapshot;
        Assert.Contains("bad.com", snap.BlockedDomains);
        Assert.Contains("googlevideo.com", snap.BlockedDomains);
        Assert.Contains("dns.google", snap.BlockedDomains);
        Assert.DoesNotContain("", snap.BlockedDomains);
        Assert.Contains("good.org", snap.AllowedDomains);
        Assert.Contains("discord.com", snap.AllowedDomains);
        Assert.Contains("roblox.com", snap.AllowedDomains);
        Assert.Equal([("casino", 3)], snap.Keywords);
        Assert.Equal(5000, snap.Settings.UploadLimitBps);
        Assert.Equal(7, db.GetSettings().LogRetentionDays);
        Assert.Equal([("casino", 3)], KeywordBlockStore.SnapshotRules());

        var dns = SystemDnsLock.LoadConfig();
        Assert.True(dns.Enabled);
        Assert.Equal(("1.1.1.1", "1.0.0.1", "cloudflare"), (dns.Primary, dns.Secondary, dns.Preset));
        Assert.True(SystemIpv6Lock.LoadConfig().Disabled);
    }

    [Fact]
    public void ApplyPolicy_WithoutDatabaseOrLists_StillReplacesSnapshot()
    {
        var engine = new RuleEngine();
        PolicyApplier.Apply(engine, new PolicyDto { BlockedSites = null!, AllowedSites = null!, Keywords = null! });

        Assert.Equal(DohNoiseHosts.All, engine.Snapshot.BlockedDomains);
        Assert.Empty(engine.Snapshot.Keywords);
        Assert.False(engine.Snapshot.Settings.EngineEnabled);
        Assert.False(SystemDnsLock.LoadConfig().Enabled);
    }

    [Fact]
    public void PersistedRules_ReloadIntoSnapshot()
    {
        var db = TempDb();
        db.AddSite(false, "https://www.Bad.com/x");
        db.AddSite(false, "off.com");
        db.SetSiteEnabled(false, db.GetSites(false).Single(s => s.Domain == "off.com").Id, false);
        db.AddSite(true, "good.org");
        db.AddSite(true, "gone.org");
        db.DeleteSite(true, db.GetSites(true).Single(s => s.Domain == "gone.org").Id);
        db.AddKeyword(" Casino ", 0);
        db.AddKeyword("bet", 2);
        db.DeleteKeyword(db.GetKeywords().Single(k => k.Keyword == "bet").Id);
        var settings = db.GetSettings();
        settings.DownloadLimitBps = 123_000;
        settings.EngineEnabled = false;
        db.SaveSettings(settings);

        var engine = new RuleEngine();
        new RuleReloader(db, engine).Reload();

        var snap = engine.Snapshot;
        Assert.Equal(["bad.com"], snap.BlockedDomains);
        Assert.Equal(["good.org"], snap.AllowedDomains);
        Assert.Equal([("casino", 1)], snap.Keywords);
        Assert.Equal((123_000L, false, 20), (snap.Settings.DownloadLimitBps, snap.Settings.EngineEnabled, snap.Settings.LimitActivationSeconds));
    }
}
