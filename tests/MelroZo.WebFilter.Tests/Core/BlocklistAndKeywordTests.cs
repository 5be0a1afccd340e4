using MelroZo.WebFilter.Core.BlockPage;
using MelroZo.WebFilter.Core.Blocklists;

namespace MelroZo.WebFilter.Tests.Core;

[Collection("CoreStatic")]
public class BlocklistAndKeywordTests
{
    [Fact]
    public void HostsList_FeedsPackBlockingOfSubdomainsButNeverAllowlisted()
    {
        var set = HostsBlocklistParser.ParseToSet("""
            # comment line
            0.0.0.0 bad.com
            127.0.0.1   Ads.Example.NET.   # trailing comment
            plain.org
            0.0.0.0 discord.com
            """);
        PackBlocklistStore.Set(set);
        try
        {
            Assert.Equal(["ads.example.net", "bad.com", "discord.com", "plain.org"], set.Order());
            Assert.True(PackBlocklistStore.IsBlocked("cdn.sub.bad.com"));
            Assert.False(PackBlocklistStore.IsBlocked("notbad.com"));
            Assert.False(PackBlocklistStore.IsBlocked("discord.com"));
            Assert.Equal(("pack:sub.bad.com", "pack"), PackBlocklistStore.TryDescribe("Sub.Bad.com."));
            Assert.Null(PackBlocklistStore.TryDescribe("good.org"));
            Assert.True(DohNoiseHosts.IsNoise("www.dns.google"));
            Assert.False(DohNoiseHosts.IsNoise("google.com"));
        }
        finally { PackBlocklistStore.Set(null!); }
        Assert.Equal(0, PackBlocklistStore.Count);
    }

    [Fact]
    public void HostsLines_SkipJunkAndFilesRoundTripWithStableVersion()
    {
        foreach (var junk in new[] { "", "   ", "# 0.0.0.0 x.com", "0.0.0.0 localhost", "0.0.0.0 0.0.0.0", "0.0.0.0 10.0.0.1",
                     "1.2.3.4 other.com", "nodot", "http://x.com/a", "x.com:443" })
            Assert.False(HostsBlocklistParser.TryExtractDomain(junk, out _), junk);

        var path = Path.Combine(Path.GetTempPath(), "mz-core-" + Guid.NewGuid().ToString("N"), "pack.txt");
        Assert.Empty(HostsBlocklistParser.LoadFromFile(path));
        string[] domains = ["b.com", "a.com"];
        HostsBlocklistParser.WriteDomainList(path, domains);
        Assert.Equal(["a.com", "b.com"], File.ReadAllLines(path));
        Assert.Equal(domains.Order(), HostsBlocklistParser.LoadFromFile(path).Order());
        Assert.Equal(HostsBlocklistParser.ComputeVersion(["a.com", "b.com"]), HostsBlocklistParser.ComputeVersion(domains));
        Assert.NotEqual(HostsBlocklistParser.ComputeVersion(["a.com"]), HostsBlocklistParser.ComputeVersion(domains));
    }

    [Fact]
    public void KeywordRules_MatchUrlsAndGoIntoThePac()
    {
        KeywordBlockStore.SetHvciPassthroughProxy(false);
        BrowserUrlKeywordPolicy.Apply([("Casino", 1), ("bet", 2), ("x", 1)], engineEnabled: true);

        Assert.True(KeywordBlockStore.PacRequired);
        Assert.Equal(["casino", "bet"], KeywordBlockStore.Snapshot());
        Assert.Equal("casino", KeywordBlockStore.MatchInUrl("https://site.com/CASINO-games"));
        Assert.Null(KeywordBlockStore.MatchInUrl("https://site.com/bet"));
        Assert.Equal("bet", KeywordBlockStore.MatchInUrl("https://bet.com/bet"));
        Assert.Equal(("keyword:casino", "keyword"), KeywordBlockStore.ClassifyUrlHit("site.com", "https://site.com/casino"));
        Assert.Equal(("keyword-host:casino", "site"), KeywordBlockStore.ClassifyUrlHit("casino.com", "https://casino.com/"));
        Assert.Null(KeywordBlockStore.ClassifyUrlHit("site.com", "https://site.com/"));
        Assert.Equal("casino", KeywordBlockStore.MatchInText("<p>Online Casino</p>"));

        KeywordBlockStore.SetExtraInspectBypass(["Games.Example.org.", "x"]);
        var pac = KeywordBlockStore.BuildPac(BrowserUrlKeywordPolicy.ProxyPort);
        Assert.Contains("PROXY 127.0.0.1:19580", pac);
        Assert.Contains("_vipCount(u, 'casino') >= 1", pac);
        Assert.Contains("_vipCount(u, 'bet') >= 2", pac);
        Assert.Contains(",'games.example.org'", pac);
        Assert.True(KeywordBlockStore.IsInspectBypassHost("a.games.example.org"));
        Assert.True(KeywordBlockStore.IsInspectBypassHost("cdn.discordapp.com"));
        Assert.True(KeywordBlockStore.IsInspectBypassHost("ocsp.anyca.net"));
        Assert.False(KeywordBlockStore.IsInspectBypassHost("casino.com"));
        KeywordBlockStore.SetExtraInspectBypass([]);
    }

    [Fact]
    public void FirefoxProxyPolicy_KeepsTheFamilyFilterPolicies()
    {
        // Program Files is empty here, so the Firefox folder is looked up under the working directory.
        var firefox = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Mozilla Firefox");
        Assert.False(Directory.Exists(firefox));
        Directory.CreateDirectory(firefox);
        try
        {
            var policies = Path.Combine(firefox, "distribution", "policies.json");
            BrowserFamilyFilter.Apply(true);
            BrowserUrlKeywordPolicy.Apply([("casino", 1)], engineEnabled: true);
            var json = File.ReadAllText(policies);
            Assert.Contains("\"DNSOverHTTPS\"", json);
            Assert.Contains("\"DisablePrivateBrowsing\": true", json);
            Assert.Contains("\"browser.safebrowsing.malware.enabled\"", json);
            Assert.Contains("\"AutoConfigURL\": \"http://127.0.0.1:19580/melrozo.pac\"", json);

            BrowserUrlKeywordPolicy.Apply([("casino", 1)], engineEnabled: false);
            json = File.ReadAllText(policies);
            Assert.Contains("\"DisablePrivateBrowsing\": true", json);
            Assert.DoesNotContain("\"Proxy\"", json);
        }
        finally { Directory.Delete(firefox, true); }
    }

    [Fact]
    public void KeywordRules_EngineOffLeavesPacDirect()
    {
        KeywordBlockStore.SetHvciPassthroughProxy(false);
        BrowserUrlKeywordPolicy.Apply([("casino", 1)], engineEnabled: false);

        Assert.False(KeywordBlockStore.PacRequired);
        var pac = KeywordBlockStore.BuildPac(BrowserUrlKeywordPolicy.ProxyPort);
        Assert.DoesNotContain("PROXY", pac);
        Assert.Contains("return 'DIRECT';", pac);
    }
}
