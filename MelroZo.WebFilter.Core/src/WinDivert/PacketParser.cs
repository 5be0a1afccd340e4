using System.Buffers.Binary;
using MelroZo.WebFilter.Core.Bandwidth;

namespace MelroZo.WebFilter.Core.WinDivert;

/// <summary>Ham IPv4/IPv6 paketinden TCP/UDP başlık bilgisi ve uzak adres sınıfı.</summary>
public static class PacketParser
{
    private const byte Tcp = 6;
    private const byte Udp = 17;

    public struct ParsedPacket
    {
        public bool IsIpv6;
        public byte Protocol;
        public int SrcAddrOffset;
        public int DstAddrOffset;
        public int AddrLength;
        public bool HasPorts;
        public ushort SrcPort;
        public ushort DstPort;
        public int PayloadOffset;
        public int PayloadLength;
        public readonly bool IsUdp => HasPorts && Protocol == Udp;
    }

    public struct PacketClass
    {
        /// <summary>Uzak uç (gidişte hedef, dönüşte kaynak) genel internette.</summary>
        public bool IsPublic;
        /// <summary>Uzak port 53.</summary>
        public bool IsDns;
    }

    public static bool TryClassify(ReadOnlySpan<byte> pkt, bool outbound, out PacketClass cls)
    {
        cls = default;
        if (!TryParse(pkt, out var pp))
            return false;

        var remote = pkt.Slice(outbound ? pp.DstAddrOffset : pp.SrcAddrOffset, pp.AddrLength);
        cls.IsPublic = pp.IsIpv6 ? InternetAddress.IsPublicV6(remote) : InternetAddress.IsPublicV4(remote);
        cls.IsDns = pp.HasPorts && (outbound ? pp.DstPort : pp.SrcPort) == 53;
        return true;
    }

    public static bool TryParse(ReadOnlySpan<byte> pkt, out ParsedPacket pp)
    {
        pp = default;
        if (pkt.Length < 1)
            return false;

        int offset, end;
        switch (pkt[0] >> 4)
        {
            case 4:
            {
                if (pkt.Length < 20) return false;
                var ihl = (pkt[0] & 0x0F) * 4;
                end = BinaryPrimitives.ReadUInt16BigEndian(pkt.Slice(2, 2));
                if (ihl < 20 || end < ihl || end > pkt.Length) return false;
                pp.Protocol = pkt[9];
                pp.SrcAddrOffset = 12;
                pp.DstAddrOffset = 16;
                pp.AddrLength = 4;
                offset = ihl;
                // Fragman devamlarında taşıma başlığı yok.
                if ((BinaryPrimitives.ReadUInt16BigEndian(pkt.Slice(6, 2)) & 0x1FFF) != 0)
                {
                    pp.PayloadOffset = offset;
                    pp.PayloadLength = end - offset;
                    return true;
                }
                break;
            }
            case 6:
            {
                if (pkt.Length < 40) return false;
                end = 40 + BinaryPrimitives.ReadUInt16BigEndian(pkt.Slice(4, 2));
                if (end > pkt.Length) return false;
                pp.IsIpv6 = true;
                pp.SrcAddrOffset = 8;
                pp.DstAddrOffset = 24;
                pp.AddrLength = 16;
                var next = pkt[6];
                offset = 40;
                // Hop-by-hop (0), Routing (43), Destination options (60) uzantılarını atla.
                while (next is 0 or 43 or 60)
                {
                    if (offset + 8 > end) return false;
                    next = pkt[offset];
                    offset += (pkt[offset + 1] + 1) * 8;
                }
                if (offset > end) return false;
                pp.Protocol = next;
                break;
            }
            default:
                return false;
        }

        if (pp.Protocol is Tcp or Udp)
        {
            if (offset + (pp.Protocol == Tcp ? 20 : 8) > end) return false;
            pp.SrcPort = BinaryPrimitives.ReadUInt16BigEndian(pkt.Slice(offset, 2));
            pp.DstPort = BinaryPrimitives.ReadUInt16BigEndian(pkt.Slice(offset + 2, 2));
            pp.HasPorts = true;
            var hdr = pp.Protocol == Tcp ? (pkt[offset + 12] >> 4) * 4 : 8;
            if (hdr < (pp.Protocol == Tcp ? 20 : 8) || offset + hdr > end) return false;
            offset += hdr;
        }

        pp.PayloadOffset = offset;
        pp.PayloadLength = end - offset;
        return true;
    }
}
