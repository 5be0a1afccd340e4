/*
 * Reads the first question name from a DNS query, returning false for responses, packets with no
 * questions, compressed names or labels that run past the end.
 */
using System.Text;

namespace MelroZo.WebFilter.Core.Parsing;

public static class DnsParser
{
    public static bool TryGetQueryName(ReadOnlySpan<byte> dns, out string name)
    {
        name = string.Empty;
        if (dns.Length < 12)
            return false;

        bool qr = (dns[2] & 0x80) != 0;
        if (qr)
            return false;

        int qdCount = (dns[4] << 8) | dns[5];
        if (qdCount < 1)
            return false;

        int offset = 12;
        var sb = new StringBuilder(64);
        int steps = 0;
        while (offset < dns.Length && steps++ < 64)
        {
            byte len = dns[offset++];
            if (len == 0)
                break;
            // A compression pointer is rejected rather than followed.
            if ((len & 0xC0) == 0xC0)
                return false;
            if (offset + len > dns.Length)
                return false;
            if (sb.Length > 0)
                sb.Append('.');
            sb.Append(Encoding.ASCII.GetString(dns.Slice(offset, len)));
            offset += len;
        }

        // The name is returned lowercase, so callers can compare it directly.
        name = sb.ToString().Trim().ToLowerInvariant();
        return name.Length > 0;
    }
}
