using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using MelroZo.WebFilter.Core.BlockPage;
using MelroZo.WebFilter.Core.Blocklists;
using MelroZo.WebFilter.Core.Engine;
using MelroZo.WebFilter.Core.Logging;
using static MelroZo.WebFilter.Tests.Core.CoreTestData;

namespace MelroZo.WebFilter.Tests.Core;

[Collection("CoreStatic")]
public class InspectorAndLogTests
{
    // Runs HandleConnectAsync for one CONNECT on a loopback socket pair; returns the client side.
    private static async Task<(NetworkStream Client, Task Proxy)> ConnectAsync(string host, int port, BlockPageContext ctx)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var proxy = Task.Run(async () =>
        {
            using var accepted = await listener.AcceptTcpClientAsync();
            listener.Stop();
            using var cert = CertificateRequestFor(host).CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
            await HttpsContentInspector.HandleConnectAsync(accepted.GetStream(), host, port, _ => cert, ctx, CancellationToken.None);
        });
        var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        var ns = client.GetStream();
        var head = await HttpsContentInspector.ReadHttpMessageAsync(ns, CancellationToken.None, includeBody: false);
        Assert.StartsWith("HTTP/1.1 200 Connection Established", Encoding.ASCII.GetString(head));
        return (ns, proxy);
    }

    private static CertificateRequest CertificateRequestFor(string host) =>
        new("CN=" + host, RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

    [Fact]
    public async Task PackBlockedConnect_GetsTlsBlockPage()
    {
        KeywordBlockStore.SetHvciPassthroughProxy(false);
        KeywordBlockStore.Set([], engineEnabled: false);
        PackBlocklistStore.Set(new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "blocked.test" });
        var ctx = new BlockPageContext();
        try
        {
            var (ns, proxy) = await ConnectAsync("www.blocked.test", 443, ctx);
            using var ssl = new SslStream(ns, false, (_, _, _, _) => true);
            await ssl.AuthenticateAsClientAsync("www.blocked.test");
            var page = await new StreamReader(ssl).ReadToEndAsync();
            await proxy;

            Assert.StartsWith("HTTP/1.1 403", page);
            Assert.Contains("Erişim engellendi", page);
            Assert.Contains("pack:www.blocked.test", page);
        }
        finally { PackBlocklistStore.Set(null!); }
    }

    [Fact]
    public async Task FifthConcurrentInspection_WaitsForAFreeSlotAndStillGetsTheBlockPage()
    {
        KeywordBlockStore.SetHvciPassthroughProxy(false);
        KeywordBlockStore.Set([("casino", 1)], engineEnabled: true, httpsContentInspect: true);
        PackBlocklistStore.Set(new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "blocked.test" });
        var quiet = new List<NetworkStream>();
        try
        {
            // Four inspections whose browsers have not started TLS yet hold all four slots.
            for (var i = 0; i < 4; i++)
                quiet.Add((await ConnectAsync("www.blocked.test", 443, new BlockPageContext())).Client);

            var connect = ConnectAsync("www.blocked.test", 443, new BlockPageContext());
            await Task.WhenAny(connect, Task.Delay(1000)); // the fifth waits for a slot
            quiet[0].Close(); // one of them gives up, which frees a slot
            var (fifth, proxy) = await connect;
            using var ssl = new SslStream(fifth, false, (_, _, _, _) => true);
            await ssl.AuthenticateAsClientAsync("www.blocked.test");
            await ssl.WriteAsync("GET / HTTP/1.1\r\nHost: www.blocked.test\r\n\r\n"u8.ToArray());
            var page = await new StreamReader(ssl).ReadToEndAsync();
            await proxy;

            Assert.StartsWith("HTTP/1.1 403", page);
            Assert.Contains("pack:www.blocked.test", page);
        }
        finally
        {
            quiet.ForEach(q => q.Close());
            PackBlocklistStore.Set(null!);
            KeywordBlockStore.Set([], engineEnabled: false);
        }
    }

    [Fact]
    public async Task BypassHostConnect_IsTunnelledBlind()
    {
        var echo = new TcpListener(IPAddress.Loopback, 0);
        echo.Start();
        var echoTask = Task.Run(async () =>
        {
            using var c = await echo.AcceptTcpClientAsync();
            var buf = new byte[4];
            var s = c.GetStream();
            await s.ReadExactlyAsync(buf);
            await s.WriteAsync(buf);
        });

        var (ns, proxy) = await ConnectAsync("127.0.0.1", ((IPEndPoint)echo.LocalEndpoint).Port, new BlockPageContext());
        await ns.WriteAsync("ping"u8.ToArray());
        var back = new byte[4];
        await ns.ReadExactlyAsync(back);
        Assert.Equal("ping", Encoding.ASCII.GetString(back));
        await echoTask;
        ns.Close();
        await proxy;
        echo.Stop();
    }

    [Fact]
    public async Task ReadHttpMessage_HeadersOnly_KeepsBodyBytesReadWithThem()
    {
        var post = Encoding.ASCII.GetBytes("POST /form HTTP/1.1\r\nHost: site.test\r\nContent-Length: 7\r\n\r\na=1&b=2");
        var raw = await HttpsContentInspector.ReadHttpMessageAsync(new MemoryStream(post), CancellationToken.None, includeBody: false);
        Assert.Equal(post, raw);
    }

    [Fact]
    public async Task ReadHttpMessage_BodyPastTheScanLimit_LeavesTheRestUnreadWithoutAGap()
    {
        var html = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/html\r\n\r\n" + new string('a', 100_000));
        var stream = new MemoryStream(html);
        var head = await HttpsContentInspector.ReadHttpMessageAsync(stream, CancellationToken.None, includeBody: true);
        Assert.Equal(html[..head.Length], head);
        Assert.Equal(head.Length, stream.Position); // the rest is pumped on from here, so nothing read may be dropped
    }

    [Fact]
    public void BlockEvents_AreFilteredThrottledAndLoggedToSqlite()
    {
        using (var stale = new IpLogQueue(TempDb())) BlockEventLog.DrainTo(stale);
        var db = TempDb();
        using var queue = new IpLogQueue(db);

        BlockEventLog.Report("Shop.Casino.test", "keyword:casino", "keyword", "https://shop.casino.test/casino");
        BlockEventLog.Report("shop.casino.test", "keyword:casino", "keyword");  // throttled
        BlockEventLog.Report("dns.google", "site:dns.google", "site");          // DoH noise
        BlockEventLog.Report("quic.test", "quic:quic.test", "quic");            // not a block page
        BlockEventLog.Report("", "site:x", "site");                             // no host, no url
        BlockEventLog.ReportAllow("free.test");                                 // HVCI off
        KeywordBlockStore.SetHvciPassthroughProxy(true);
        BlockEventLog.ReportAllow("visit.test");
        KeywordBlockStore.SetHvciPassthroughProxy(false);
        BlockEventLog.DrainTo(queue);

        var logs = WaitFor(() => db.GetRecentLogs(), l => l.Count >= 2);
        Assert.Equal(2, logs.Count);
        var pending = db.GetPendingUploadLogs();
        Assert.Equal(
            [("block", "shop.casino.test", "keyword", 443), ("allow", "visit.test", "allow", 443)],
            pending.Select(e => (e.Action, e.Domain, e.MatchType, e.RemotePort)));

        db.MarkLogsUploaded([pending[0].Id]);
        Assert.Equal("visit.test", Assert.Single(db.GetPendingUploadLogs()).Domain);
        db.PurgeOldLogs(1);
        Assert.Equal(2, db.GetRecentLogs().Count);
    }

    [Fact]
    public void DnsIpCache_MapsIpsToDomainsAndPersists()
    {
        var db = TempDb();
        using (var cache = new DnsIpCache(db))
        {
            cache.Put("WWW.Bad.com.", "203.0.113.5");
            cache.Put(null, "203.0.113.6");
            cache.Put("x.com", null);
            Assert.Equal("bad.com", cache.TryGet("203.0.113.5"));
            Assert.Null(cache.TryGet("203.0.113.6"));
            Assert.Null(cache.TryGet(null));
        }
        Assert.Equal("bad.com", db.GetDomainByIp("203.0.113.5"));

        db.AddSite(false, "bad.com");
        db.AddKeyword("casino", 1);
        db.UpsertDnsCacheBatch([("cdn.bad.com", "203.0.113.7"), ("casino.test", "203.0.113.8"), ("good.org", "203.0.113.9")]);
        Assert.Equal(["203.0.113.5", "203.0.113.7", "203.0.113.8"], db.GetBlockedIps().Order());

        using var warm = new DnsIpCache(db);
        Assert.Equal("good.org", WaitFor(() => warm.TryGet("203.0.113.9"), d => d != null));
    }
}
