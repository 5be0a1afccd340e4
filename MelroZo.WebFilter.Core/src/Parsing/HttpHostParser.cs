/*
 * Checks whether a payload starts with a plain HTTP/1.x request and, if so, returns its Host
 * header without a port, plus the request path.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace MelroZo.WebFilter.Core.Parsing;

public static partial class HttpHostParser
{
    [GeneratedRegex(@"^(?:GET|POST|HEAD|PUT|DELETE|OPTIONS|PATCH)\s+(\S+)\s+HTTP/1\.[01]\r\n", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex RequestLineRegex();

    [GeneratedRegex(@"^Host:\s*([^\r\n]+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Multiline)]
    private static partial Regex HostRegex();

    public static bool TryGetHostAndPath(ReadOnlySpan<byte> payload, out string host, out string path, out string rawText)
    {
        host = string.Empty;
        path = "/";
        rawText = string.Empty;

        // Only the first 8 KB is decoded, as ASCII.
        int maxLen = Math.Min(payload.Length, 8192);
        rawText = Encoding.ASCII.GetString(payload[..maxLen]);

        if (!rawText.StartsWith("GET ", StringComparison.OrdinalIgnoreCase) &&
            !rawText.StartsWith("POST ", StringComparison.OrdinalIgnoreCase) &&
            !rawText.StartsWith("HEAD ", StringComparison.OrdinalIgnoreCase) &&
            !rawText.StartsWith("PUT ", StringComparison.OrdinalIgnoreCase) &&
            !rawText.StartsWith("DELETE ", StringComparison.OrdinalIgnoreCase) &&
            !rawText.StartsWith("OPTIONS ", StringComparison.OrdinalIgnoreCase) &&
            !rawText.StartsWith("PATCH ", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var hostMatch = HostRegex().Match(rawText);
        if (!hostMatch.Success)
            return false;

        host = hostMatch.Groups[1].Value.Trim().ToLowerInvariant();
        // "example.com:8080" becomes "example.com". For "[::1]:8080" the search starts at ']',
        // which gives "[::1]".
        var colon = host.IndexOf(':', host.StartsWith('[') ? Math.Max(0, host.IndexOf(']')) : 0);
        if (colon > 0)
            host = host[..colon];

        // The path stays "/" unless the whole request line, ending in CRLF, matches HTTP/1.0 or
        // 1.1.
        var reqMatch = RequestLineRegex().Match(rawText);
        if (reqMatch.Success)
            path = reqMatch.Groups[1].Value;

        return host.Length > 0;
    }
}
