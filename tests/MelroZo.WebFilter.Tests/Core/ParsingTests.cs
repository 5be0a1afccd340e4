using System.Text;
using MelroZo.WebFilter.Core.Bandwidth;
using MelroZo.WebFilter.Core.Parsing;
using MelroZo.WebFilter.Core.WinDivert;
using static MelroZo.WebFilter.Tests.Core.CoreTestData;

namespace MelroZo.WebFilter.Tests.Core;

public class ParsingTests
{
    [Fact]
    public void AddressClasses_PublicVersusPrivate()
    {
        foreach (var ip in new[] { "93.184.216.34", "2606:4700::1111", "::ffff:93.184.216.34" })
            Assert.True(InternetAddress.IsPublicInternet(ip), ip);
        foreach (var ip in new[] { "10.1.2.3", "172.20.0.1", "192.168.1.1", "100.64.0.1", "169.254.1.1", "127.0.0.1",
                     "0.1.2.3", "224.0.0.1", "fe80::1", "fd00::1", "ff02::1", "::1", "::ffff:192.168.1.1", "not-an-ip" })
            Assert.False(InternetAddress.IsPublicInternet(ip), ip);
    }

    [Fact]
    public void CapturedDnsPacket_ClassifiesByRemoteEndAndYieldsQueryName()
    {
        var pkt = Ip(17, "192.168.1.10", "93.184.216.34", Udp(5353, 53, DnsQuery("WWW.Example.com")));

        Assert.True(PacketParser.TryClassify(pkt, outbound: true, out var outCls));
        Assert.True(outCls.IsPublic && outCls.IsDns);
        Assert.True(PacketParser.TryClassify(pkt, outbound: false, out var inCls));
        Assert.False(inCls.IsPublic || inCls.IsDns);

        Assert.True(PacketParser.TryParse(pkt, out var pp));
        Assert.True(pp.IsUdp);
        Assert.Equal((5353, 53, 28), (pp.SrcPort, pp.DstPort, pp.PayloadOffset));
        Assert.True(DnsParser.TryGetQueryName(pkt.AsSpan(pp.PayloadOffset, pp.PayloadLength), out var name));
        Assert.Equal("www.example.com", name);

        var v6 = Ip(6, "fe80::1", "2606:4700::1111", Tcp(50000, 443));
        Assert.True(PacketParser.TryClassify(v6, outbound: true, out var v6Out));
        Assert.True(v6Out.IsPublic && !v6Out.IsDns);
        Assert.True(PacketParser.TryClassify(v6, outbound: false, out var v6In));
        Assert.False(v6In.IsPublic);
    }

    public static TheoryData<string, byte[]> MalformedPackets()
    {
        var good = Ip(17, "10.0.0.1", "93.184.216.34", Udp(1, 53, [1, 2, 3]));
        byte[] badVersion = [.. good]; badVersion[0] = 0x55;
        byte[] shortIhl = [.. good]; shortIhl[0] = 0x44;
        byte[] tcpBadOffset = Ip(6, "10.0.0.1", "93.184.216.34", Tcp(1, 80)); tcpBadOffset[32] = 0x40;
        var v6 = Ip(17, "fe80::1", "2606:4700::1", Udp(1, 53, [1]));
        return new()
        {
            { "empty", [] },
            { "version 5", badVersion },
            { "IHL below 20", shortIhl },
            { "total length past buffer", good[..^2] },
            { "UDP header cut", Ip(17, "10.0.0.1", "93.184.216.34", [0, 1, 0, 53]) },
            { "TCP data offset below 5", tcpBadOffset },
            { "IPv6 payload past buffer", v6[..^1] },
            { "IPv6 header cut", v6[..30] },
        };
    }

    [Theory]
    [MemberData(nameof(MalformedPackets))]
    public void MalformedPackets_AreNotParsed(string _, byte[] pkt)
    {
        Assert.False(PacketParser.TryParse(pkt, out var __));
        Assert.False(PacketParser.TryClassify(pkt, true, out var ___));
    }

    [Fact]
    public void DnsAnswer_YieldsFirstNameAndARecords()
    {
        byte[] answer =
        [
            0x12, 0x34, 0x81, 0x80, 0, 1, 0, 3, 0, 0, 0, 0, .. DnsName("WWW.Example.com"), 0, 1, 0, 1,
            0xC0, 12, 0, 1, 0, 1, 0, 0, 0, 60, 0, 4, 203, 0, 113, 5,
            0xC0, 12, 0, 28, 0, 1, 0, 0, 0, 60, 0, 16, .. new byte[16],
            0xC0, 12, 0, 1, 0, 1, 0, 0, 0, 60, 0, 4, 198, 51, 100, 7,
        ];
        Assert.True(DnsAnswerParser.TryParse(answer, out var domain, out var ips));
        Assert.Equal("www.example.com", domain);
        Assert.Equal(["203.0.113.5", "198.51.100.7"], ips);
    }

    [Fact]
    public void DnsParsers_RejectMalformedMessages()
    {
        var query = DnsQuery("example.com");
        byte[] response = [.. query]; response[2] |= 0x80;
        byte[] compressed = [.. query[..12], 0xC0, 12, 0, 1, 0, 1];
        Assert.False(DnsParser.TryGetQueryName(response, out _));
        Assert.False(DnsParser.TryGetQueryName(compressed, out _));
        Assert.False(DnsParser.TryGetQueryName(query[..15], out _));
        Assert.False(DnsParser.TryGetQueryName(query[..11], out _));

        byte[] noAnswers = [.. response];
        byte[] aaaaOnly = [.. response[..7], 1, .. response[8..], 0xC0, 12, 0, 28, 0, 1, 0, 0, 0, 60, 0, 16, .. new byte[16]];
        byte[] rdataPastEnd = [.. response[..7], 1, .. response[8..], 0xC0, 12, 0, 1, 0, 1, 0, 0, 0, 60, 0, 4, 1, 2];
        Assert.False(DnsAnswerParser.TryParse(query, out _, out _));
        Assert.False(DnsAnswerParser.TryParse(noAnswers, out _, out _));
        Assert.False(DnsAnswerParser.TryParse(aaaaOnly, out _, out _));
        Assert.False(DnsAnswerParser.TryParse(rdataPastEnd, out _, out _));
    }

    [Fact]
    public void TlsClientHello_YieldsSni()
    {
        Assert.True(TlsSniParser.TryGetSni(ClientHello("Video.Example.COM"), out var sni));
        Assert.Equal("video.example.com", sni);
    }

    [Fact]
    public void HttpRequest_YieldsHostWithoutPortAndPath()
    {
        var req = Encoding.ASCII.GetBytes("GET /a?b=1 HTTP/1.1\r\nUser-Agent: x\r\nHost: WWW.Example.com:8080\r\n\r\n");
        Assert.True(HttpHostParser.TryGetHostAndPath(req, out var host, out var path, out _));
        Assert.Equal(("www.example.com", "/a?b=1"), (host, path));
        Assert.True(HttpHostParser.TryGetHostAndPath("GET / HTTP/1.1\r\nHost: [2001:db8::1]:80\r\n\r\n"u8, out host, out _, out _));
        Assert.Equal("[2001:db8::1]", host);
    }

    [Fact]
    public void HttpRequest_TakesTheHostHeaderNotOneWhoseNameEndsInHost()
    {
        var req = Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nX-Forwarded-Host: proxy.example.net\r\nHost: www.example.com\r\n\r\n");
        Assert.True(HttpHostParser.TryGetHostAndPath(req, out var host, out _, out _));
        Assert.Equal("www.example.com", host);
    }

    [Fact]
    public void TlsAndHttpParsers_RejectOtherOrBrokenPayloads()
    {
        var hello = ClientHello("example.com");
        byte[] appData = [.. hello]; appData[0] = 0x17;
        Assert.False(TlsSniParser.TryGetSni(appData, out _));
        Assert.False(TlsSniParser.TryGetSni(ClientHello(null), out _));
        Assert.False(TlsSniParser.TryGetSni(hello[..40], out _));
        Assert.False(TlsSniParser.TryGetSni(hello[..4], out _));

        Assert.False(HttpHostParser.TryGetHostAndPath(Encoding.ASCII.GetBytes("SSH-2.0-OpenSSH\r\n"), out _, out _, out _));
        Assert.False(HttpHostParser.TryGetHostAndPath(Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\n\r\n"), out _, out _, out _));
    }
}
