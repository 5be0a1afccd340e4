using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using MelroZo.WebFilter.Core.BlockPage;
using MelroZo.WebFilter.Core.WinDivert;

namespace MelroZo.WebFilter.Core.WinDivert;

/// <summary>
/// Paket forge.
/// - TryForgeDnsSinkhole: engelli alan adı sorgusuna sinkhole adresli A kaydı ile DNS yanıtı
/// - TryRedirectToBlockPage: TCP paketinin hedefini 127.0.0.1:listenPort'a yönlendirir
/// </summary>
public static class PacketForge
{
    /// <summary>
    /// These are the local ports of the HTTP and HTTPS block-page listeners.
    /// </summary>
    public const ushort HttpListenPort = 18080;
    public const ushort HttpsListenPort = 18443;

    public static bool TryForgeDnsSinkhole(
        ReadOnlySpan<byte> originalPacket,
        IPAddress sinkhole,
        out byte[] responsePacket,
        ref WinDivertAddress addr)
    {
        responsePacket = Array.Empty<byte>();
        try
        {
            if (!PacketParser.TryParse(originalPacket, out var pp) || !pp.IsUdp || pp.PayloadLength < 12)
                return false;

            var dns = BuildDnsAResponse(originalPacket.Slice(pp.PayloadOffset, pp.PayloadLength), sinkhole);
            if (dns.Length == 0) return false;

            // The reply reuses the query's IP header, including any options, and only changes the
            // total length, TTL, checksum and addresses.
            var ipHdrLen = (originalPacket[0] & 0x0F) * 4;
            var totalLen = ipHdrLen + 8 + dns.Length;
            if (totalLen > ushort.MaxValue) return false;

            var pkt = new byte[totalLen];
            originalPacket.Slice(0, ipHdrLen).CopyTo(pkt);
            BinaryPrimitives.WriteUInt16BigEndian(pkt.AsSpan(2, 2), (ushort)totalLen);
            pkt[8] = 64; // TTL
            pkt[10] = pkt[11] = 0;
            // Source and destination addresses (header bytes 12–15 and 16–19) are swapped, and the
            // UDP ports are swapped the same way, so the reply appears to come from the DNS server
            // the client asked.
            pkt[12] = originalPacket[16]; pkt[13] = originalPacket[17]; pkt[14] = originalPacket[18]; pkt[15] = originalPacket[19];
            pkt[16] = originalPacket[12]; pkt[17] = originalPacket[13]; pkt[18] = originalPacket[14]; pkt[19] = originalPacket[15];
            BinaryPrimitives.WriteUInt16BigEndian(pkt.AsSpan(ipHdrLen, 2), pp.DstPort);
            BinaryPrimitives.WriteUInt16BigEndian(pkt.AsSpan(ipHdrLen + 2, 2), pp.SrcPort);
            BinaryPrimitives.WriteUInt16BigEndian(pkt.AsSpan(ipHdrLen + 4, 2), (ushort)(8 + dns.Length));
            pkt[ipHdrLen + 6] = pkt[ipHdrLen + 7] = 0;
            dns.CopyTo(pkt.AsSpan(ipHdrLen + 8));

            // Setting the direction to inbound makes WinDivert deliver the forged packet up to the
            // local stack as if it came from the network.
            addr.Outbound = false;
            if (!Native.WinDivertHelperCalcChecksums(pkt, (uint)pkt.Length, ref addr, 0UL))
                return false;
            responsePacket = pkt;
            return true;
        }
        catch { return false; }
    }

    public static bool TryRedirectToBlockPage(byte[] packet, int length, ushort listenPort, ref WinDivertAddress addr)
    {
        try
        {
            // A minimal TCP packet needs 20 bytes of IPv4 header plus 20 bytes of TCP header. Only
            // IPv4 packets with protocol 6 (TCP) are rewritten.
            if (length < 40) return false;
            if ((packet[0] >> 4) != 4) return false;

            var ipHdrLen = (packet[0] & 0x0F) * 4;
            if (ipHdrLen < 20 || length < ipHdrLen + 4) return false;
            if (packet[9] != 6) return false;

            packet[16] = 127; packet[17] = 0; packet[18] = 0; packet[19] = 1;
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(ipHdrLen + 2, 2), listenPort);

            packet[10] = packet[11] = 0;
            return Native.WinDivertHelperCalcChecksums(packet, (uint)length, ref addr, 0UL);
        }
        catch { return false; }
    }

    private static byte[] BuildDnsAResponse(ReadOnlySpan<byte> query, IPAddress sinkhole)
    {
        if (query.Length < 12) return Array.Empty<byte>();
        int idx = 12, spin = 0;
        // This walks the QNAME label by label: a zero byte ends it and a compression pointer ends
        // it after two bytes. The walk stops after at most 64 labels. For "ab.cd" starting at
        // offset 12, idx goes 12 → 15 → 18 → 19.
        while (idx < query.Length && spin++ < 64)
        {
            var l = query[idx];
            if (l == 0) { idx++; break; }
            if ((l & 0xC0) == 0xC0) { idx += 2; break; }
            idx += 1 + l;
        }
        if (idx + 4 > query.Length) return Array.Empty<byte>();
        // The four bytes skipped here are QTYPE and QCLASS. The "ab.cd" query above gives qEnd 23
        // and a 39-byte response.
        idx += 4;
        var qEnd = idx;

        var ip = sinkhole.GetAddressBytes();
        var resp = new byte[qEnd + 16];
        query.Slice(0, qEnd).CopyTo(resp);

        // QR is set and the RD bit is copied from the query. Byte 3 sets RA with response code 0.
        // The answer count becomes 1 and the authority and additional counts become 0.
        resp[2] = (byte)(0x80 | (query[2] & 0x01));
        resp[3] = 0x80;
        resp[6] = 0; resp[7] = 1;
        resp[8] = resp[9] = resp[10] = resp[11] = 0;

        var p = qEnd;
        // The answer is 16 bytes: a name pointer to offset 12, type A, class IN, a TTL of 30
        // seconds, a data length of 4, and the four address bytes.
        resp[p++] = 0xC0; resp[p++] = 12;
        resp[p++] = 0; resp[p++] = 1;
        resp[p++] = 0; resp[p++] = 1;
        resp[p++] = 0; resp[p++] = 0; resp[p++] = 0; resp[p++] = 30;
        resp[p++] = 0; resp[p++] = 4;
        resp[p++] = ip[0]; resp[p++] = ip[1]; resp[p++] = ip[2]; resp[p++] = ip[3];
        return resp;
    }
}
