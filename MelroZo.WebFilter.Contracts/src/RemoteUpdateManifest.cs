using System.Text.RegularExpressions;

namespace MelroZo.WebFilter.Contracts;

/// <summary>
/// Web sunucusundan «filtreguncelle» ile okunan düz metin manifesti (örnek):
/// <code>
/// version=1.6.17
/// url=https://updates.example/MelroZo.WebFilter.Setup.exe
/// notes=Yeni guncelleme
/// </code>
/// Ayrıca tek satırda sadece sürüm veya tam URL kabul edilir.
/// </summary>
public sealed class RemoteUpdateManifest
{
    public const string DefaultManifestUrl = "https://updates.example/filtreguncelle.txt";
    public const string DefaultSetupUrl = "https://updates.example/MelroZo.WebFilter.Setup.exe";

    public string Version { get; init; } = "";
    public string SetupUrl { get; init; } = DefaultSetupUrl;
    public string Notes { get; init; } = "";

    public bool IsValid =>
        Version.Length > 0 &&
        Uri.TryCreate(SetupUrl, UriKind.Absolute, out var u) &&
        u.Scheme is "http" or "https";

    public static RemoteUpdateManifest? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        string? version = null;
        var url = DefaultSetupUrl;
        var notes = "";

        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#') || line.StartsWith(';')) continue;

            var eq = line.IndexOf('=');
            if (eq > 0)
            {
                var key = line[..eq].Trim().ToLowerInvariant();
                var val = line[(eq + 1)..].Trim().Trim('"');
                switch (key)
                {
                    case "version" or "ver" or "surum" or "v":
                        version = NormalizeVersion(val);
                        break;
                    case "url" or "exe" or "setup" or "setupurl" or "download":
                        if (val.Length > 0) url = val;
                        break;
                    case "msg" or "notes" or "aciklama" or "note":
                        notes = val;
                        break;
                }
                continue;
            }

            if (line.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                url = line;
                continue;
            }

            var normalized = NormalizeVersion(line);
            if (normalized.Length > 0 && version is null)
                version = normalized;
        }

        if (string.IsNullOrWhiteSpace(version))
            return null;

        return new RemoteUpdateManifest
        {
            Version = version,
            SetupUrl = string.IsNullOrWhiteSpace(url) ? DefaultSetupUrl : url.Trim(),
            Notes = notes
        };
    }

    public static string NormalizeVersion(string? raw)
    {
        var s = (raw ?? "").Trim().TrimStart('v', 'V');
        var m = Regex.Match(s, @"^\d+(\.\d+){0,3}");
        return m.Success ? m.Value : "";
    }

    public static bool IsNewer(string remoteVersion, string localVersion)
    {
        if (!TryParseVersion(remoteVersion, out var remote)) return false;
        if (!TryParseVersion(localVersion, out var local)) return true;
        return remote > local;
    }

    public static bool TryParseVersion(string? text, out Version version)
    {
        version = new Version(0, 0, 0, 0);
        var n = NormalizeVersion(text);
        if (n.Length == 0) return false;

        var parts = n.Split('.');
        while (parts.Length < 2)
        {
            n += ".0";
            parts = n.Split('.');
        }

        return System.Version.TryParse(n, out version);
    }

    public string Summary(string localVersion)
    {
        var s = $"Guncelleme var: v{Version} (suan v{localVersion})";
        if (!string.IsNullOrWhiteSpace(Notes))
            s += " — " + Notes;
        return s;
    }
}
