/*
 * Decides whether an IP address lies on the public internet by rejecting loopback, private,
 * link-local, shared carrier-grade, multicast and other reserved ranges. The IPAddress overload
 * handles both families and unwraps IPv4-mapped IPv6 addresses into the IPv4 checks. The span
 * overloads apply similar range tests to raw address bytes. The string overload parses text first
 * and answers false for blank or unparsable input.
 */
using System.Net;
using System.Net.Sockets;

namespace MelroZo.WebFilter.Core.Bandwidth;

/// <summary>İnternet (WAN) yolu mu — özel/LAN/paylaşımlı adresleri dışarıda bırakır.</summary>
public static class InternetAddress
{
    public static bool IsPublicInternet(IPAddress ip)
    {
        if (ip is null) return false;
        if (ip.AddressFamily == AddressFamily.InterNetworkV6)
        {
            if (ip.IsIPv4MappedToIPv6)
                return IsPublicInternet(ip.MapToIPv4());
            if (IPAddress.IsLoopback(ip) || ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || ip.IsIPv6Multicast)
                return false;
            var b6 = ip.GetAddressBytes();
            // Masking off the low bit of the first byte matches both 0xFC and 0xFD, which covers
            // the whole fc00::/7 block.
            if ((b6[0] & 0xFE) == 0xFC) // ULA fc00::/7
                return false;
            return true;
        }
        if (ip.AddressFamily != AddressFamily.InterNetwork)
            return false;
        var b = ip.GetAddressBytes();
        if (b[0] == 0 || b[0] == 127) return false;
        if (b[0] == 10) return false;
        if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return false;
        if (b[0] == 192 && b[1] == 168) return false;
        if (b[0] == 169 && b[1] == 254) return false;
        if (b[0] == 100 && b[1] >= 64 && b[1] <= 127) return false;
        // A first byte of 224 or more covers multicast and everything above it, including
        // 255.255.255.255.
        if (b[0] >= 224) return false;
        return true;
    }

    /// <summary>Ham IPv4 baytları (4) için.</summary>
    public static bool IsPublicV4(ReadOnlySpan<byte> a)
    {
        if (a.Length < 4) return false;
        if (a[0] == 0 || a[0] == 127 || a[0] == 10) return false;
        if (a[0] == 172 && a[1] >= 16 && a[1] <= 31) return false;
        if (a[0] == 192 && a[1] == 168) return false;
        if (a[0] == 169 && a[1] == 254) return false;
        if (a[0] == 100 && a[1] >= 64 && a[1] <= 127) return false;
        if (a[0] >= 224) return false;
        return true;
    }

    public static bool IsPublicV6(ReadOnlySpan<byte> b)
    {
        if (b.Length < 16) return false;
        if (b[0] == 0xFF) return false;
        // fe80::/10 means the first byte is 0xFE and the top two bits of the second byte are 10,
        // so fe80 through febf.
        if (b[0] == 0xFE && (b[1] & 0xC0) == 0x80) return false;
        if ((b[0] & 0xFE) == 0xFC) return false;
        // Any nonzero byte among the first fifteen makes the address public; otherwise only the
        // last byte is left, so :: (0) and ::1 (1) are rejected.
        for (var i = 0; i < 15; i++)
            if (b[i] != 0) return true;
        return b[15] > 1;
    }

    public static bool IsPublicInternet(string ip)
    {
        if (string.IsNullOrWhiteSpace(ip)) return false;
        return IPAddress.TryParse(ip, out var addr) && IsPublicInternet(addr);
    }
}
