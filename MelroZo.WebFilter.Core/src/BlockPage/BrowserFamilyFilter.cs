/*
 * Writes or removes family-safety browser policies in the local machine registry for a fixed set
 * of Chromium-based policy trees, and in the policies.json files of Firefox installs. Apply always
 * runs DohHardening first. It then runs either ApplyLocked, which writes the settings selected in
 * Options, or ClearLocked, which removes them but keeps DNS over HTTPS off. Each registry tree and
 * each file is handled in its own try block, so a failure for one browser is swallowed and the
 * rest continue. The Firefox writer rebuilds policies.json but carries over any existing Proxy
 * entry, which BrowserUrlKeywordPolicy writes.
 */
using Microsoft.Win32;
using System.Text.Json;

namespace MelroZo.WebFilter.Core.BlockPage;

public static class BrowserFamilyFilter
{
    /// <summary>
    /// Switches read by ApplyLocked and the Firefox writer; each defaults to true, so new Options()
    /// asks for every restriction.
    /// </summary>
    public sealed class Options
    {
        public bool ForceSafeSearch { get; set; } = true;

        public bool ForceYoutubeRestrict { get; set; } = true;

        public bool BlockIncognito { get; set; } = true;

        public bool SafeBrowsing { get; set; } = true;

        public bool BlockDoh { get; set; } = true;
    }

    /// <summary>
    /// ApplyLocked uses CreateSubKey on these trees, so policies are written even where the tree
    /// did not exist yet; ClearLocked only opens existing trees.
    /// </summary>
    private static readonly string[] ChromiumPolicyRoots =
    [
        @"SOFTWARE\Policies\Google\Chrome",
        @"SOFTWARE\Policies\Microsoft\Edge",
        @"SOFTWARE\Policies\Opera Software\Opera",
        @"SOFTWARE\Policies\Opera Software\Opera GX",
        @"SOFTWARE\Policies\Yandex\YandexBrowser",
        @"SOFTWARE\Policies\BraveSoftware\Brave",
        @"SOFTWARE\Policies\Chromium",
    ];

    public static void Apply(bool enabled)
    {
        Apply(enabled, new Options());
    }

    /// <summary>
    /// A null options falls back to defaults, which means full restrictions when enabled is true.
    /// </summary>
    public static void Apply(bool enabled, Options options)
    {
        // Runs before either branch, so DoH and QUIC are turned off in the Chromium trees whether
        // the filter is on or off; ApplyLocked deletes DnsOverHttpsMode again when BlockDoh is
        // false.
        DohHardening.Apply();
        options ??= new Options();

        if (enabled)
            ApplyLocked(options);
        else
            ClearLocked();
    }

    // Master ON: strict locked family policies.
    private static void ApplyLocked(Options o)
    {
        foreach (var root in ChromiumPolicyRoots)
        {
            try
            {
                // CreateSubKey opens or creates the tree with write access; a null result skips
                // this browser.
                using var key = Registry.LocalMachine.CreateSubKey(root);
                if (key is null) continue;

                // Chromium SafeSearch: kept OFF. ForceGoogleSafeSearch makes Chrome
                // rewrite google.com to safe.google.com through URL rewrite, which
                // fails certificate validation on managed devices and surfaces as
                // interstitials / captchas. Search safety is applied instead at the
                // HOSTS layer by pinning the real Google SafeSearch VIPs, which
                // avoids URL rewriting entirely.
                SetOrClearDword(key, "ForceGoogleSafeSearch", false, 1);
                // SetOrClearDword writes 1 when the switch is on and deletes the value when off,
                // so an off switch leaves no explicit 0 behind.
                SetOrClearDword(key, "ForceYouTubeRestrict", o.ForceYoutubeRestrict, 1);
                // In Chromium policy, IncognitoModeAvailability 1 disables incognito windows.
                SetOrClearDword(key, "IncognitoModeAvailability", o.BlockIncognito, 1);

                if (o.SafeBrowsing)
                {
                    // Level 2 selects enhanced Safe Browsing protection in Chromium policy.
                    key.SetValue("SafeBrowsingProtectionLevel", 2, RegistryValueKind.DWord);
                    key.SetValue("SafeBrowsingEnabled", 1, RegistryValueKind.DWord);
                }
                else
                {
                    try { key.DeleteValue("SafeBrowsingProtectionLevel", false); } catch { }
                    try { key.DeleteValue("SafeBrowsingEnabled", false); } catch { }
                }

                if (o.BlockDoh)
                {
                    // Deleting DnsOverHttpsTemplates leaves no custom resolver next to the off
                    // mode.
                    key.SetValue("DnsOverHttpsMode", "off", RegistryValueKind.String);
                    try { key.DeleteValue("DnsOverHttpsTemplates", false); } catch { }
                }
                else
                {
                    try { key.DeleteValue("DnsOverHttpsMode", false); } catch { }
                    try { key.DeleteValue("DnsOverHttpsTemplates", false); } catch { }
                }
            }
            catch { }
        }

        // Firefox gets the same choices through policies.json once every registry tree has been
        // processed.
        WriteFirefoxPolicies(enabled: true, o);
    }

    // Master OFF: remove family policies but keep DoH disabled (base policy).
    private static void ClearLocked()
    {
        foreach (var root in ChromiumPolicyRoots)
        {
            try
            {
                // Opens instead of creating, so browsers without an existing policy tree are left
                // untouched when clearing.
                using var key = Registry.LocalMachine.OpenSubKey(root, writable: true);
                if (key is null) continue;
                foreach (var n in new[]
                {
                    "ForceGoogleSafeSearch", "ForceYouTubeRestrict",
                    "SafeBrowsingProtectionLevel", "SafeBrowsingEnabled", "IncognitoModeAvailability",
                })
                {
                    try { key.DeleteValue(n, false); } catch { }
                }
                // DoH stays off after clearing; QuicAllowed, written by DohHardening, is not in
                // the removal list, so it stays as well.
                key.SetValue("DnsOverHttpsMode", "off", RegistryValueKind.String);
            }
            catch { }
        }

        // With enabled false the Firefox writer emits only the locked DNSOverHTTPS entry, plus any
        // carried-over Proxy.
        WriteFirefoxPolicies(enabled: false, new Options { BlockDoh = true });
    }

    /// <summary>
    /// Writes valueWhenOn as a DWORD when enabled; otherwise deletes the value, ignoring a missing
    /// value or a delete error.
    /// </summary>
    private static void SetOrClearDword(RegistryKey key, string name, bool enabled, int valueWhenOn)
    {
        if (enabled)
        {
            key.SetValue(name, valueWhenOn, RegistryValueKind.DWord);
            return;
        }
        try { key.DeleteValue(name, false); } catch { }
    }

    /// <summary>
    /// Builds a fresh policies object from the flags and overwrites policies.json in each Firefox
    /// install folder; only an existing Proxy entry survives, and any other policy in the file is
    /// dropped.
    /// </summary>
    private static void WriteFirefoxPolicies(bool enabled, Options o)
    {
        var policies = new Dictionary<string, object>();

        // DoH is locked off when BlockDoh is set and also in the cleared state, so clearing never
        // re-enables DoH.
        if (o.BlockDoh || !enabled)
        {
            policies["DNSOverHTTPS"] = new Dictionary<string, object>
            {
                ["Enabled"] = false,
                ["Locked"] = true,
            };
        }

        if (enabled)
        {
            if (o.SafeBrowsing)
            {
                // Each preference carries Status locked, so the user cannot change it.
                policies["Preferences"] = new Dictionary<string, object>
                {
                    ["browser.safebrowsing.malware.enabled"] =
                        new Dictionary<string, object> { ["Value"] = true, ["Status"] = "locked" },
                    ["browser.safebrowsing.phishing.enabled"] =
                        new Dictionary<string, object> { ["Value"] = true, ["Status"] = "locked" },
                    ["browser.safebrowsing.blockedURIs.enabled"] =
                        new Dictionary<string, object> { ["Value"] = true, ["Status"] = "locked" },
                };
            }

            if (o.BlockIncognito)
                policies["DisablePrivateBrowsing"] = true;
        }

        // Both Program Files locations are tried, covering 64-bit and 32-bit installs.
        foreach (var path in new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Mozilla Firefox", "distribution", "policies.json"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Mozilla Firefox", "distribution", "policies.json"),
        })
        {
            try
            {
                // dir is the Mozilla Firefox folder; a missing install folder skips that path,
                // while a missing distribution folder is created.
                var dir = Path.GetDirectoryName(Path.GetDirectoryName(path));
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);

                if (File.Exists(path))
                {
                    try
                    {
                        // A parse failure is swallowed, and the file is then rewritten without a
                        // Proxy entry.
                        using var doc = JsonDocument.Parse(File.ReadAllText(path));
                        if (doc.RootElement.TryGetProperty("policies", out var existing) &&
                            existing.TryGetProperty("Proxy", out var proxy))
                        {
                            // Deserializing to Dictionary<string, object> keeps nested values as
                            // JsonElement, which serialize back unchanged.
                            policies["Proxy"] = JsonSerializer.Deserialize<Dictionary<string, object>>(
                                proxy.GetRawText()) ?? new Dictionary<string, object>();
                        }
                    }
                    catch { }
                }

                var root = new Dictionary<string, object> { ["policies"] = policies };
                // The whole file is replaced by indented JSON with the single top-level policies
                // key.
                File.WriteAllText(path, JsonSerializer.Serialize(root, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch { }
        }
    }
}
