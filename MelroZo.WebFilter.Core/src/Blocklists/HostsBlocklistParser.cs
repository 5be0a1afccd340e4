/*
 * Reads hosts-file or plain domain-list text line by line into a case-insensitive set of domains.
 * It can write such a set back out sorted, one domain per line, and derive a short version string
 * from its contents. Every parse path goes through TryExtractDomain, so its rules alone decide
 * what enters the set.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace MelroZo.WebFilter.Core.Blocklists;

/// <summary>Streaming hosts-format parser for large blocklists.</summary>
public static class HostsBlocklistParser
{
    private static readonly HashSet<string> SkipHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "localhost","localhost.localdomain","local","broadcasthost","ip6-localhost","ip6-loopback","0.0.0.0",
    };

    public static HashSet<string> ParseToSet(TextReader reader)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            if (TryExtractDomain(line, out var host))
                set.Add(host);
        }
        return set;
    }

    public static HashSet<string> ParseToSet(string content)
    {
        using var reader = new StringReader(content);
        return ParseToSet(reader);
    }

    public static HashSet<string> LoadFromFile(string path)
    {
        if (!File.Exists(path))
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var reader = new StreamReader(path, Encoding.UTF8);
        return ParseToSet(reader);
    }

    public static void WriteDomainList(string path, IEnumerable<string> domains)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        var tmp = path + ".tmp";
        using (var writer = new StreamWriter(tmp, false, new UTF8Encoding(false)))
        {
            // The ordinal sort makes the written file identical for the same set, whatever the
            // input order.
            foreach (var d in domains.OrderBy(x => x, StringComparer.Ordinal))
                writer.WriteLine(d);
        }
        File.Copy(tmp, path, true);
        try { File.Delete(tmp); } catch { }
    }

    public static string ComputeVersion(IReadOnlyCollection<string> domains)
    {
        // Hashes the domains in ordinal order, each followed by a newline, so the version depends
        // on content and not order. The result is the first 16 hex characters (64 bits),
        // lowercased.
        using var sha = SHA256.Create();
        foreach (var d in domains.OrderBy(x => x, StringComparer.Ordinal))
        {
            var bytes = Encoding.UTF8.GetBytes(d + "\n");
            sha.TransformBlock(bytes, 0, bytes.Length, null, 0);
        }
        sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        return Convert.ToHexString(sha.Hash!)[..16].ToLowerInvariant();
    }

    public static bool TryExtractDomain(string line, out string domain)
    {
        domain = "";
        if (string.IsNullOrWhiteSpace(line)) return false;

        line = line.Trim();
        if (line.StartsWith('#')) return false;

        var parts = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length >= 2 && (parts[0] == "0.0.0.0" || parts[0] == "127.0.0.1"))
            domain = parts[1].Trim().ToLowerInvariant().TrimEnd('.');
        else if (parts.Length == 1)
            domain = parts[0].Trim().ToLowerInvariant().TrimEnd('.');
        else
            return false;

        // Surviving entries must contain a dot and no slash, backslash or colon. So bare names
        // like "router" and URL or IPv6-like tokens are dropped.
        if (domain.Length == 0 || SkipHosts.Contains(domain)) return false;
        if (domain.Contains('/') || domain.Contains('\\') || domain.Contains(':')) return false;
        if (!domain.Contains('.')) return false;

        // Discard raw IPs.
        if (IPAddress.TryParse(domain, out _)) return false;
        return true;
    }
}
