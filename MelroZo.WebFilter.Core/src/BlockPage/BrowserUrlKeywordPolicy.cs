/*
 * Stores the keyword rules, then asks the store whether the local PAC script is needed. It points
 * Chrome and Edge (by registry policy) and Firefox (by policies.json) at that script, or removes
 * the proxy settings. Apply also deletes a fixed range of numbered URLBlocklist values from the
 * Chrome and Edge policy trees. Unlike the family filter's Firefox writer, this one keeps every
 * existing policy and replaces only Proxy, so either writer can run after the other without losing
 * the Proxy entry.
 */
using Microsoft.Win32;
using System.Text.Json;

namespace MelroZo.WebFilter.Core.BlockPage;

/// <summary>
/// Master path for all browsers: no URLBlocklist, SafeSearch, Kids, YouTube, or DoH tricks.
/// Only major search keyword values go to the local filter (PAC).
/// </summary>
public static class BrowserUrlKeywordPolicy
{
    /// <summary>
    /// Must match the port in PacUrl, which is fixed at 19580 on the loopback address.
    /// </summary>
    public const ushort ProxyPort = 19580;

    private const string PacUrl = "http://127.0.0.1:19580/melrozo.pac";

    private const string ChromeRoot = @"SOFTWARE\Policies\Google\Chrome";
    private const string EdgeRoot = @"SOFTWARE\Policies\Microsoft\Edge";
    private const string ChromeBlocklist = ChromeRoot + @"\URLBlocklist";
    private const string EdgeBlocklist = EdgeRoot + @"\URLBlocklist";
    /// <summary>
    /// Value names 8001 to 8099, 99 in total, are deleted by ClearOldUrlBlocklist.
    /// </summary>
    private const int OldBlocklistBase = 8001;
    private const int OldBlocklistMax = 8099;

    public static void Apply(
        IEnumerable<(string Pattern, int MinCount)> keywords,
        bool engineEnabled,
        bool httpsContentInspect = false)
    {
        KeywordBlockStore.Set(
            keywords,
            engineEnabled,
            httpsContentInspect);

        // Read after Set, so the decision reflects the keywords and flags just stored.
        var usePac = KeywordBlockStore.PacRequired;

        // Runs on every Apply; deleting values that are already gone is ignored.
        ClearOldUrlBlocklist(ChromeBlocklist);
        ClearOldUrlBlocklist(EdgeBlocklist);

        WriteChromiumProxy(ChromeRoot, usePac);
        WriteChromiumProxy(EdgeRoot, usePac);
        WriteFirefoxPolicy(usePac);
    }

    /// <summary>
    /// pac_script mode with ProxyPacUrl makes the browser load the PAC from the local filter; with
    /// usePac false both values are deleted, leaving no proxy policy.
    /// </summary>
    private static void WriteChromiumProxy(string rootPath, bool usePac)
    {
        try
        {
            using var root = Registry.LocalMachine.CreateSubKey(rootPath);
            if (root is null) return;

            if (usePac)
            {
                root.SetValue("ProxyMode", "pac_script", RegistryValueKind.String);
                root.SetValue("ProxyPacUrl", PacUrl, RegistryValueKind.String);
            }
            else
            {
                try { root.DeleteValue("ProxyMode", false); } catch { }
                try { root.DeleteValue("ProxyPacUrl", false); } catch { }
            }
        }
        catch { }
    }

    private static void ClearOldUrlBlocklist(string keyPath)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(keyPath, writable: true);
            if (key is null) return;
            // Each value name is the decimal number, for example "8001"; names outside this range
            // are not touched.
            for (int n = OldBlocklistBase; n <= OldBlocklistMax; n++)
            {
                try { key.DeleteValue(n.ToString(), false); } catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Merges into policies.json: existing policies are loaded, only the Proxy key is set or
    /// removed, and the file is rewritten.
    /// </summary>
    private static void WriteFirefoxPolicy(bool usePac)
    {
        try
        {
            foreach (var path in new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Mozilla Firefox", "distribution", "policies.json"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Mozilla Firefox", "distribution", "policies.json"),
            })
            {
                try
                {
                    // Only existing Firefox install folders are touched; the distribution folder
                    // is created if missing.
                    var dir = Path.GetDirectoryName(Path.GetDirectoryName(path));
                    if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);

                    // Aile filtresinin yazdığı politikalar (DoH, gizli gezinti, güvenli gezinti) korunur; yalnız Proxy değişir.
                    var policies = new Dictionary<string, object>();
                    if (File.Exists(path))
                    {
                        try
                        {
                            using var doc = JsonDocument.Parse(File.ReadAllText(path));
                            // On a parse failure policies stays empty, so the rewritten file holds
                            // at most the Proxy entry.
                            if (doc.RootElement.TryGetProperty("policies", out var existing))
                                policies = JsonSerializer.Deserialize<Dictionary<string, object>>(existing.GetRawText()) ?? policies;
                        }
                        catch { }
                    }
                    // Locked stops the user from changing the proxy in browser settings.
                    if (usePac)
                        policies["Proxy"] = new Dictionary<string, object>
                        {
                            ["Mode"] = "autoConfig",
                            ["AutoConfigURL"] = PacUrl,
                            ["Locked"] = true,
                        };
                    else
                        policies.Remove("Proxy");

                    var root = new Dictionary<string, object> { ["policies"] = policies };
                    File.WriteAllText(path, JsonSerializer.Serialize(root, new JsonSerializerOptions { WriteIndented = true }));
                }
                catch { }
            }
        }
        catch { }
    }
}
