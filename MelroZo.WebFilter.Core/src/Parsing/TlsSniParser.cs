/*
 * Walks a TLS ClientHello field by field to its server_name extension and returns the name in
 * lowercase. The record and handshake lengths are clamped to the bytes present, so a hello cut
 * short can still yield SNI if the extension arrived.
 */
using System.Text;

namespace MelroZo.WebFilter.Core.Parsing;

/// <summary>
/// Extracts SNI from TLS ClientHello without decrypting traffic.
/// </summary>
public static class TlsSniParser
{
    public static bool TryGetSni(ReadOnlySpan<byte> payload, out string sni)
    {
        sni = string.Empty;
        if (payload.Length < 5)
            return false;

        // TLS record: type=22 handshake
        if (payload[0] != 0x16)
            return false;

        int recordLen = (payload[3] << 8) | payload[4];
        // The clamp lets a ClientHello spread over several segments be parsed from the first one.
        if (recordLen + 5 > payload.Length)
            recordLen = payload.Length - 5;

        var hs = payload.Slice(5, recordLen);
        if (hs.Length < 4 || hs[0] != 0x01) // ClientHello
            return false;

        int handshakeLen = (hs[1] << 16) | (hs[2] << 8) | hs[3];
        if (handshakeLen + 4 > hs.Length)
            handshakeLen = hs.Length - 4;

        var ch = hs.Slice(4, handshakeLen);
        if (ch.Length < 34)
            return false;

        // Position 34 is past the version and random fields and lands on the session-id length.
        int pos = 34; // version(2) + random(32)
        if (pos >= ch.Length)
            return false;

        byte sessionLen = ch[pos++];
        pos += sessionLen;
        if (pos + 2 > ch.Length)
            return false;

        // The cipher-suite list has a 2-byte length and the compression list a 1-byte one.
        int cipherLen = (ch[pos] << 8) | ch[pos + 1];
        pos += 2 + cipherLen;
        if (pos + 1 > ch.Length)
            return false;

        byte compLen = ch[pos++];
        pos += compLen;
        if (pos + 2 > ch.Length)
            return false;

        int extLen = (ch[pos] << 8) | ch[pos + 1];
        pos += 2;
        if (pos + extLen > ch.Length)
            extLen = ch.Length - pos;

        int extEnd = pos + extLen;
        while (pos + 4 <= extEnd)
        {
            int extType = (ch[pos] << 8) | ch[pos + 1];
            int thisExtLen = (ch[pos + 2] << 8) | ch[pos + 3];
            pos += 4;
            if (pos + thisExtLen > extEnd)
                break;

            if (extType == 0x0000) // server_name
            {
                var sn = ch.Slice(pos, thisExtLen);
                if (sn.Length < 5)
                    return false;
                // ServerNameList length
                int nameType = sn[2];
                // Only the first list entry is read, and it must be host_name (0). Bytes 0–1 hold
                // the list length, which is skipped.
                if (nameType != 0x00)
                    return false;
                int nameLen = (sn[3] << 8) | sn[4];
                if (5 + nameLen > sn.Length)
                    return false;
                sni = Encoding.ASCII.GetString(sn.Slice(5, nameLen)).Trim().ToLowerInvariant();
                return sni.Length > 0;
            }

            pos += thisExtLen;
        }

        return false;
    }
}
