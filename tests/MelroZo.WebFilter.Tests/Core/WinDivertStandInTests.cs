using System.Buffers.Binary;
using System.Net;
using System.Runtime.InteropServices;
using MelroZo.WebFilter.Core;
using MelroZo.WebFilter.Core.Bandwidth;
using MelroZo.WebFilter.Core.Data;
using MelroZo.WebFilter.Core.Engine;
using MelroZo.WebFilter.Core.Logging;
using MelroZo.WebFilter.Core.Parsing;
using MelroZo.WebFilter.Core.Rules;
using MelroZo.WebFilter.Core.WinDivert;

namespace MelroZo.WebFilter.Tests.Core;

[CollectionDefinition("WinDivert stand-in", DisableParallelization = true)]
public class WinDivertStandInCollection { }

// FilterEngine, InternetSpeedTap and PacketForge over stubs/WinDivert (built by `make -C stubs/WinDivert`):
// the stand-in hands out WINDIVERT_CAPTURE's packets and logs each send to WINDIVERT_SENDLOG
// as "<ns> <out|in> <len> <held ns>". .NET keeps its own environment copy, so libc setenv is used.
[Collection("WinDivert stand-in")]
public class WinDivertStandInTests : IDisposable
{
    [DllImport("libc", EntryPoint = "setenv")]
    private static extern int SetEnv(string name, string value, int overwrite);

    private const string Client = "192.168.1.10", Server = "203.0.113.7";
    private readonly string _dir = Directory.CreateTempSubdirectory("melrozo-windivert").FullName;
    private string SendLog => Path.Combine(_dir, "send.log");

    public void Dispose() => Directory.Delete(_dir, true);

    private static byte[] Ipv4(string src, string dst, byte proto, int l4Len)
    {
        var p = new byte[20 + l4Len];
        p[0] = 0x45; p[8] = 64; p[9] = proto;
        BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(2), (ushort)p.Length);
        IPAddress.Parse(src).GetAddressBytes().CopyTo(p, 12);
        IPAddress.Parse(dst).GetAddressBytes().CopyTo(p, 16);
        return p;
    }

    private static byte[] Tcp(string src, string dst, int size)
    {
        var p = Ipv4(src, dst, 6, size - 20);
        p[32] = 0x50; p[33] = 0x10;
        return p;
    }

    private static byte[] Ipv6(string src, string dst, int size)
    {
        var p = new byte[size];
        p[0] = 0x60; p[6] = 6; p[7] = 64;
        BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(4), (ushort)(size - 40));
        IPAddress.Parse(src).GetAddressBytes().CopyTo(p, 8);
        IPAddress.Parse(dst).GetAddressBytes().CopyTo(p, 24);
        p[52] = 0x50;
        return p;
    }

    private void Capture(params (bool Out, byte[] Packet)[] packets)
    {
        var path = Path.Combine(_dir, "capture.txt");
        File.WriteAllLines(path, packets.Select(p => (p.Out ? "out " : "in ") + Convert.ToHexString(p.Packet)));
        SetEnv("WINDIVERT_CAPTURE", path, 1);
        SetEnv("WINDIVERT_SENDLOG", SendLog, 1);
    }

    private static bool WaitFor(Func<bool> done)
    {
        var until = DateTime.UtcNow.AddSeconds(10);
        while (!done() && DateTime.UtcNow < until) Thread.Sleep(20);
        return done();
    }

    private (FilterEngine Engine, IpLogQueue Logs) NewEngine(long downloadBps)
    {
        var db = new FilterDatabase(Path.Combine(_dir, "filter.db"));
        db.SaveSettings(new AppSettings { DownloadLimitBps = downloadBps, LimitActivationSeconds = 0, LogRetentionDays = 7, EngineEnabled = true });
        var rules = new RuleEngine();
        var logs = new IpLogQueue(db);
        return (new FilterEngine(db, rules, new RuleReloader(db, rules), logs), logs);
    }

    [Fact]
    public void FilterEngine_PassesSmallAndUnlimitedPacketsAtOnce_AndReleasesLargeOnesAtTheDownloadRate()
    {
        var large = Enumerable.Range(0, 8).Select(_ => (false, Tcp(Server, Client, 1000))).ToArray();
        Capture([(true, Tcp(Client, Server, 60)), (false, Tcp(Server, Client, 60)), (true, Tcp(Client, Server, 1000)),
            (false, Tcp("192.168.1.1", Client, 1000)), .. large]);
        var (engine, logs) = NewEngine(8000); // bucket holds 0.25 s = 2000 B; the other 6000 B take 0.75 s
        using (logs)
        using (engine)
        {
            engine.Start();
            Assert.True(WaitFor(() => File.Exists(SendLog) && File.ReadLines(SendLog).Count() == 12));
            engine.Stop();
        }

        var sent = File.ReadLines(SendLog).Select(l => l.Split(' '))
            .Select(f => (Dir: f[1], Len: int.Parse(f[2]), HeldMs: long.Parse(f[3]) / 1_000_000)).ToList();
        Assert.All(sent.Take(4), s => Assert.True(s.HeldMs < 100, $"{s} should pass at once"));
        var held = sent.Skip(4).Select(s => s.HeldMs).ToList();
        Assert.Equal(8, held.Count);
        Assert.True(held[0] < 100 && held[1] < 100, "the bucket's burst passes at once");
        Assert.InRange(held[2], 110, 400); // 1000 B at 8000 B/s after the burst
        Assert.InRange(held[^1], 650, 1500);
    }

    [Fact]
    public void FilterEngine_ReleasesHeldPacketsDueTogetherInCaptureOrder()
    {
        // 1,000,000 B/s: four 60000 B packets spend the 250000 B bucket, the rest is held about 50 ms,
        // and the 400 B packets behind it (0.4 ms each) fall due in the same millisecond.
        var burst = Enumerable.Range(0, 5).Select(_ => (false, Tcp(Server, Client, 60000)));
        var tail = Enumerable.Range(401, 10).Select(len => (false, Tcp(Server, Client, len)));
        Capture([.. burst, .. tail]);
        var (engine, logs) = NewEngine(1_000_000);
        using (logs)
        using (engine)
        {
            engine.Start();
            Assert.True(WaitFor(() => File.Exists(SendLog) && File.ReadLines(SendLog).Count() == 15));
            engine.Stop();
        }

        var lengths = File.ReadLines(SendLog).Select(l => int.Parse(l.Split(' ')[2])).ToList();
        Assert.Equal([.. Enumerable.Repeat(60000, 5), .. Enumerable.Range(401, 10)], lengths);
    }

    [Fact]
    public void FilterEngine_Start_ReportsTheWin32ErrorWhenWinDivertOpenFails()
    {
        Capture();
        SetEnv("WINDIVERT_CAPTURE", Path.Combine(_dir, "missing.txt"), 1);
        var (engine, logs) = NewEngine(0);
        using (logs)
        using (engine)
        {
            var ex = Assert.Throws<InvalidOperationException>(engine.Start);
            Assert.Contains("Win32=2", ex.Message);
            Assert.False(engine.IsRunning);
        }
    }

    [Fact]
    public void InternetSpeedTap_CountsIPv4AndPublicIPv6_ButNotLanIPv6()
    {
        Capture((true, Tcp(Client, Server, 100)), (false, Ipv6("fe80::1", "fe80::2", 500)),
            (false, Ipv6("2001:4860::1", "2a00:1450::2", 700)), (false, Tcp(Server, Client, 1500)));
        var before = InternetRateMeter.Totals();
        using (var tap = new InternetSpeedTap())
        {
            tap.Start();
            WaitFor(() => InternetRateMeter.Totals().Down - before.Down >= 2200);
            Thread.Sleep(100);
        }
        var after = InternetRateMeter.Totals();
        Assert.Equal((100L, 2200L), (after.Up - before.Up, after.Down - before.Down));
    }

    [Fact]
    public void PacketForge_DnsSinkholeReply_ParsesAsAnAnswerWithValidChecksums()
    {
        byte[] question = [0x4d, 0x52, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0, 3, (byte)'b', (byte)'a', (byte)'d', 7,
            (byte)'e', (byte)'x', (byte)'a', (byte)'m', (byte)'p', (byte)'l', (byte)'e', 0, 0, 1, 0, 1];
        var query = Ipv4(Client, "203.0.113.53", 17, 8 + question.Length);
        BinaryPrimitives.WriteUInt16BigEndian(query.AsSpan(20), 50000);
        BinaryPrimitives.WriteUInt16BigEndian(query.AsSpan(22), 53);
        BinaryPrimitives.WriteUInt16BigEndian(query.AsSpan(24), (ushort)(8 + question.Length));
        question.CopyTo(query, 28);
        var addr = new WinDivertAddress { Outbound = true };

        Assert.True(PacketForge.TryForgeDnsSinkhole(query, IPAddress.Parse("10.0.0.99"), out var reply, ref addr));

        Assert.False(addr.Outbound);
        Assert.Equal(query.AsSpan(16, 4).ToArray(), reply.AsSpan(12, 4).ToArray());
        Assert.Equal(53, BinaryPrimitives.ReadUInt16BigEndian(reply.AsSpan(20)));
        Assert.Equal(50000, BinaryPrimitives.ReadUInt16BigEndian(reply.AsSpan(22)));
        Assert.Equal(0xFFFFu, Sum(reply.AsSpan(0, 20)));
        uint pseudo = Sum(reply.AsSpan(12, 8)) + 17u + (uint)(reply.Length - 20);
        Assert.Equal(0xFFFFu, Sum(reply.AsSpan(20), pseudo));
        Assert.True(DnsAnswerParser.TryParse(reply.AsSpan(28), out var domain, out var ips));
        Assert.Equal("bad.example", domain);
        Assert.Equal(["10.0.0.99"], ips);
    }

    // One's-complement sum of 16-bit words, folded; a header with a valid checksum sums to 0xFFFF.
    private static uint Sum(ReadOnlySpan<byte> d, uint s = 0)
    {
        for (int i = 0; i + 1 < d.Length; i += 2) s += (uint)(d[i] << 8 | d[i + 1]);
        if (d.Length % 2 == 1) s += (uint)d[^1] << 8;
        while (s >> 16 != 0) s = (s & 0xFFFF) + (s >> 16);
        return s;
    }
}
