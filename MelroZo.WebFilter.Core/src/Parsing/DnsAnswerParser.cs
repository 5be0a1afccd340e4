/*
 * Reads a UDP DNS response and returns the owner name of its first answer record together with
 * every IPv4 address found in its A records. It checks the header, skips the question section with
 * SkipName, and then walks the answers with ReadName, which follows compression pointers. Every
 * length is checked against the buffer before it is read, and malformed data returns false.
 */
using System.Buffers.Binary;
using System.Net;
using System.Text;

namespace MelroZo.WebFilter.Core.Parsing;

/// <summary>
/// Extracts A-record answers from a UDP DNS response (sniffed while forwarding),
/// so domain↔IP can be cached locally without extra lookups.
/// </summary>
public static class DnsAnswerParser
{
    public static bool TryParse(ReadOnlySpan<byte> dns, out string domain, out List<string> ips)
    {
        domain = string.Empty;
        ips = new List<string>();

        if (dns.Length < 12)
            return false;

        // QR = 1 (response)
        if ((dns[2] & 0x80) == 0)
            return false;

        // The counts are big-endian 16-bit header fields at bytes 4–5 and 6–7.
        int qdCount = (dns[4] << 8) | dns[5];
        int anCount = (dns[6] << 8) | dns[7];
        if (anCount == 0)
            return false;

        int offset = 12;
        // The questions are only skipped, so that offset reaches the first answer.
        for (int i = 0; i < qdCount; i++)
        {
            if (!SkipName(dns, ref offset))
                return false;
            offset += 4; // QTYPE + QCLASS
            if (offset > dns.Length)
                return false;
        }

        string? firstName = null;
        for (int i = 0; i < anCount; i++)
        {
            if (!ReadName(dns, ref offset, out string name))
                return false;
            // Type, class, TTL and RDLENGTH take 10 fixed bytes after the name.
            if (offset + 10 > dns.Length)
                return false;

            ushort type = BinaryPrimitives.ReadUInt16BigEndian(dns.Slice(offset, 2));
            offset += 2; // TYPE
            offset += 2; // CLASS
            offset += 4; // TTL
            ushort rdLen = BinaryPrimitives.ReadUInt16BigEndian(dns.Slice(offset, 2));
            offset += 2;
            if (offset + rdLen > dns.Length)
                return false;

            firstName ??= name;

            // Only A records (type 1, 4 bytes) are kept. AAAA, CNAME and others are skipped by
            // their RDLENGTH.
            if (type == 1 && rdLen == 4)
            {
                var ip = new IPAddress(dns.Slice(offset, 4).ToArray()).ToString();
                ips.Add(ip);
            }

            offset += rdLen;
        }

        // A reply with only CNAME or AAAA answers yields false.
        if (firstName == null || ips.Count == 0)
            return false;

        domain = firstName.ToLowerInvariant();
        return true;
    }

    /// <summary>
    /// A compression pointer takes two bytes and ends the name without being followed. The 64-step
    /// cap bounds the walk.
    /// </summary>
    private static bool SkipName(ReadOnlySpan<byte> dns, ref int offset)
    {
        int steps = 0;
        while (offset < dns.Length && steps++ < 64)
        {
            byte b = dns[offset];
            if (b == 0)
            {
                offset++;
                return true;
            }
            if ((b & 0xC0) == 0xC0)
            {
                offset += 2;
                return true;
            }
            offset += 1 + b;
        }
        return false;
    }

    private static bool ReadName(ReadOnlySpan<byte> dns, ref int offset, out string name)
    {
        name = string.Empty;
        var sb = new StringBuilder(64);
        int steps = 0;
        bool jumped = false;
        int returnOffset = 0;

        // The step cap also stops pointer cycles, such as a pointer to itself.
        while (offset < dns.Length && steps++ < 64)
        {
            byte b = dns[offset];
            if (b == 0)
            {
                offset++;
                break;
            }

            if ((b & 0xC0) == 0xC0)
            {
                if (offset + 1 >= dns.Length)
                    return false;
                // The low 14 bits give an absolute offset: bytes C0 0C point to offset 12, the
                // first question name.
                int ptr = ((b & 0x3F) << 8) | dns[offset + 1];
                if (!jumped)
                {
                    // Only the first jump is remembered, since parsing resumes after that pointer.
                    returnOffset = offset + 2;
                    jumped = true;
                }
                offset = ptr;
                continue;
            }

            offset++;
            if (offset + b > dns.Length)
                return false;
            if (sb.Length > 0)
                sb.Append('.');
            sb.Append(Encoding.ASCII.GetString(dns.Slice(offset, b)));
            offset += b;
        }

        if (jumped)
            offset = returnOffset;

        name = sb.ToString();
        return name.Length > 0;
    }
}
