using System.Buffers.Binary;
using System.Net;
using System.Text;
using MelroZo.WebFilter.Core.Data;

namespace MelroZo.WebFilter.Tests.Core;

/// <summary>Temp databases and hand-built packets for the Core tests.</summary>
internal static class CoreTestData
{
    public static FilterDatabase TempDb() =>
        new(Path.Combine(Path.GetTempPath(), "mz-core-" + Guid.NewGuid().ToString("N"), "filter.db"));

    public static T WaitFor<T>(Func<T> read, Func<T, bool> done, int ms = 5000)
    {
        var until = Environment.TickCount64 + ms;
        var v = read();
        while (!done(v) && Environment.TickCount64 < until) { Thread.Sleep(50); v = read(); }
        return v;
    }

    public static byte[] DnsName(string name) =>
        [.. name.Split('.').SelectMany(l => new[] { (byte)l.Length }.Concat(Encoding.ASCII.GetBytes(l))), 0];

    public static byte[] DnsQuery(string name) => [0x12, 0x34, 0x01, 0x00, 0, 1, 0, 0, 0, 0, 0, 0, .. DnsName(name), 0, 1, 0, 1];

    public static byte[] Udp(ushort src, ushort dst, byte[] payload)
    {
        var u = new byte[8 + payload.Length];
        BinaryPrimitives.WriteUInt16BigEndian(u, src);
        BinaryPrimitives.WriteUInt16BigEndian(u.AsSpan(2), dst);
        BinaryPrimitives.WriteUInt16BigEndian(u.AsSpan(4), (ushort)u.Length);
        payload.CopyTo(u, 8);
        return u;
    }

    public static byte[] Tcp(ushort src, ushort dst)
    {
        var t = new byte[20];
        BinaryPrimitives.WriteUInt16BigEndian(t, src);
        BinaryPrimitives.WriteUInt16BigEndian(t.AsSpan(2), dst);
        t[12] = 0x50;
        return t;
    }

    public static byte[] Ip(byte proto, string src, string dst, byte[] l4)
    {
        var s = IPAddress.Parse(src).GetAddressBytes();
        var d = IPAddress.Parse(dst).GetAddressBytes();
        if (s.Length == 4)
        {
            var p = new byte[20 + l4.Length];
            p[0] = 0x45; p[8] = 64; p[9] = proto;
            BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(2), (ushort)p.Length);
            s.CopyTo(p, 12); d.CopyTo(p, 16); l4.CopyTo(p, 20);
            return p;
        }
        var v6 = new byte[40 + l4.Length];
        v6[0] = 0x60; v6[6] = proto; v6[7] = 64;
        BinaryPrimitives.WriteUInt16BigEndian(v6.AsSpan(4), (ushort)l4.Length);
        s.CopyTo(v6, 8); d.CopyTo(v6, 24); l4.CopyTo(v6, 40);
        return v6;
    }

    public static byte[] ClientHello(string? sni)
    {
        List<byte> ext = [0x00, 0x0a, 0, 2, 0, 0x1d]; // supported_groups before server_name
        if (sni != null)
        {
            var n = Encoding.ASCII.GetBytes(sni);
            ext.AddRange([0, 0, 0, (byte)(n.Length + 5), 0, (byte)(n.Length + 3), 0, 0, (byte)n.Length, .. n]);
        }
        byte[] body = [3, 3, .. new byte[32], 0, 0, 2, 0x13, 0x01, 1, 0, 0, (byte)ext.Count, .. ext];
        byte[] hs = [1, 0, 0, (byte)body.Length, .. body];
        return [0x16, 3, 1, 0, (byte)hs.Length, .. hs];
    }
}
