/*
 * Keeps the IPv4 DNS servers of the machine's active adapters fixed while the filter is on, and
 * hands them back to DHCP when it is turned off. The settings live in a JSON file under the common
 * application-data folder. EnforceNow rewrites any adapter whose DNS differs from that file, using
 * netsh. ReleaseToDhcpOnce and RestoreDhcp switch adapters to DHCP and set DhcpReleased, so the
 * release is not repeated until enforcement clears the flags again. Every entry point reloads the
 * file and re-enumerates adapters, so no state is kept in memory between calls.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;

namespace MelroZo.WebFilter.Core.Vpn;

/// <summary>
/// Modemden bağımsız: filtre açıkken Windows aktif adaptörlerinde sabit DNS (netsh).
/// Filtre kapanınca DHCP'ye döner.
/// </summary>
public static class SystemDnsLock
{
    /// <summary>
    /// Persisted state. Enabled turns enforcement on. PassiveGoogleApplied and ReleaseToDhcp mark a
    /// pending switch back to DHCP, and DhcpReleased records that the switch has already been done.
    /// </summary>
    public sealed class Config
    {
        public bool Enabled { get; set; }
        public bool PassiveGoogleApplied { get; set; }
        public bool ReleaseToDhcp { get; set; }
        public bool DhcpReleased { get; set; }
        public string Primary { get; set; } = "1.1.1.3";
        public string Secondary { get; set; } = "1.0.0.3";
        public string Preset { get; set; } = "cloudflare_family";
    }

    // Pasif Google DNS değerleri.
    public const string PassivePrimary = "8.8.8.8";
    public const string PassiveSecondary = "8.8.4.4";
    public const string PassivePreset = "google";

    public static string ConfigPath
    {
        get
        {
            // The folder is created on every read of this property, so callers can write to the
            // path without checking for it first.
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MelroZoWebFiltre", "Client");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "dns-lock.json");
        }
    }

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    public static void SaveConfig(Config cfg)
    {
        try
        {
            // The JSON is written to a side file and then copied over the real one. Any I/O or
            // serialization error is swallowed, so callers get no signal that saving failed.
            var tmp = ConfigPath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(cfg, JsonOpts));
            File.Copy(tmp, ConfigPath, overwrite: true);
            try { File.Delete(tmp); } catch { }
        }
        catch { }
    }

    public static Config LoadConfig()
    {
        try
        {
            if (File.Exists(ConfigPath))
            {
                // A missing, unreadable or malformed file falls back to a new Config: disabled,
                // with the default addresses.
                var cfg = JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigPath), JsonOpts);
                if (cfg != null) return Normalize(cfg);
            }
        }
        catch { }
        return new Config();
    }

    public static Config Normalize(Config c)
    {
        // The instance is changed in place and also returned.
        c.Primary = NormalizeIp(c.Primary, "1.1.1.3");
        c.Secondary = NormalizeIp(c.Secondary, "1.0.0.3");
        if (string.Equals(c.Primary, c.Secondary, StringComparison.Ordinal))
            c.Secondary = c.Primary == "1.1.1.3" ? "1.0.0.3" : "1.1.1.3";
        return c;
    }

    public static string NormalizeIp(string? ip, string fallback)
    {
        ip = (ip ?? "").Trim();
        // Only IPv4 is accepted. The parsed address is written back with IPAddress.ToString so it
        // compares as plain text against the adapter addresses in DnsMatches.
        if (!IPAddress.TryParse(ip, out var addr) || addr.AddressFamily != AddressFamily.InterNetwork)
            return fallback;
        return addr.ToString();
    }

    public static (string Primary, string Secondary) ResolvePreset(string? preset, string? customPrimary, string? customSecondary)
    {
        // Whatever DnsPresetCatalog.Resolve returns is passed through NormalizeIp, so a bad or
        // IPv6 value falls back to the defaults.
        var (p, s) = MelroZo.WebFilter.Contracts.DnsPresetCatalog.Resolve(preset, customPrimary, customSecondary);
        return (NormalizeIp(p, "1.1.1.3"), NormalizeIp(s, "1.0.0.3"));
    }

    public static bool EnforceNow(Config? cfg = null)
    {
        cfg = Normalize(cfg ?? LoadConfig());
        // It returns false when enforcement is disabled. Otherwise it returns whether at least one
        // adapter was rewritten.
        if (!cfg.Enabled) return false;

        var changed = false;
        foreach (var name in GetManagedInterfaceNames())
        {
            if (!DnsMatches(name, cfg.Primary, cfg.Secondary))
            {
                SetStaticDns(name, cfg.Primary, cfg.Secondary);
                changed = true;
            }
        }

        // Enforcing clears all release flags so a later ReleaseToDhcpOnce or RestoreDhcp will act
        // again. The file is only rewritten when one of them was actually set.
        if (cfg.PassiveGoogleApplied || cfg.ReleaseToDhcp || cfg.DhcpReleased)
        {
            cfg.PassiveGoogleApplied = false;
            cfg.ReleaseToDhcp = false;
            cfg.DhcpReleased = false;
            SaveConfig(cfg);
        }

        return changed;
    }

    public static bool ReleaseToDhcpOnce()
    {
        var cfg = LoadConfig();
        // The release runs only when enforcement is off, no release has been done yet, and a
        // release was requested or the passive preset was applied.
        if (cfg.Enabled || cfg.DhcpReleased) return false;
        if (!cfg.ReleaseToDhcp && !cfg.PassiveGoogleApplied) return false;

        foreach (var name in GetManagedInterfaceNames())
            SetDhcp(name);

        cfg.Enabled = false;
        cfg.PassiveGoogleApplied = false;
        cfg.ReleaseToDhcp = false;
        cfg.DhcpReleased = true;
        SaveConfig(cfg);
        return true;
    }

    public static void RestoreDhcp()
    {
        var cfg = LoadConfig();
        // If a release was already done and nothing is pending, the method leaves adapters alone.
        if (cfg.DhcpReleased && !cfg.Enabled && !cfg.ReleaseToDhcp && !cfg.PassiveGoogleApplied)
            return;

        // If nothing was ever applied, adapters are left untouched and the release is only
        // recorded, so later calls return at the first check.
        if (!cfg.Enabled && !cfg.PassiveGoogleApplied && !cfg.ReleaseToDhcp)
        {
            cfg.DhcpReleased = true;
            SaveConfig(cfg);
            return;
        }

        foreach (var name in GetManagedInterfaceNames())
            SetDhcp(name);

        cfg.Enabled = false;
        cfg.PassiveGoogleApplied = false;
        cfg.ReleaseToDhcp = false;
        cfg.DhcpReleased = true;
        SaveConfig(cfg);
    }

    public static IEnumerable<string> GetManagedInterfaceNames()
    {
        // This is a lazy iterator that lists adapters again on every enumeration. Adapters that
        // are not up, loopback and tunnel adapters are skipped.
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != OperationalStatus.Up) continue;
            if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            if (ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
            var physical = ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet ||
                ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ||
                ni.NetworkInterfaceType == NetworkInterfaceType.GigabitEthernet;
            // Ethernet and Wi-Fi adapters are always kept. Other types are skipped when their
            // description or name points to a virtual switch or VM adapter.
            if (!physical &&
                (ni.Description.Contains("Virtual", StringComparison.OrdinalIgnoreCase) ||
                 ni.Description.Contains("VMware", StringComparison.OrdinalIgnoreCase) ||
                 ni.Description.Contains("Hyper-V", StringComparison.OrdinalIgnoreCase) ||
                 ni.Name.Contains("vEthernet", StringComparison.OrdinalIgnoreCase)))
                continue;
            var name = ni.Name;
            if (!string.IsNullOrWhiteSpace(name))
                yield return name;
        }
    }

    private static bool DnsMatches(string interfaceName, string primary, string secondary)
    {
        try
        {
            var ni = NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(x => string.Equals(x.Name, interfaceName, StringComparison.OrdinalIgnoreCase));
            // An adapter that disappeared since enumeration counts as matching, so no netsh call
            // is made for it.
            if (ni == null) return true;
            var dns = ni.GetIPProperties().DnsAddresses
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork)
                .Select(a => a.ToString()).ToList();
            // With no IPv4 DNS server, or with a different first server, the adapter needs a
            // rewrite. The secondary is compared only when a second server exists, so an adapter
            // listing only the primary counts as matching.
            if (dns.Count == 0) return false;
            if (!string.Equals(dns[0], primary, StringComparison.OrdinalIgnoreCase)) return false;
            if (dns.Count >= 2 && !string.Equals(dns[1], secondary, StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }
        catch { return false; }
    }

    private static void SetStaticDns(string interfaceName, string primary, string secondary)
    {
        var name = Escape(interfaceName);
        // The set command replaces the whole list with the primary server, then add appends the
        // secondary as the second entry; the order matters. validate=no skips netsh's reachability
        // check of the servers.
        RunNetsh($"interface ipv4 set dnsservers name=\"{name}\" static {primary} primary validate=no");
        RunNetsh($"interface ipv4 add dnsservers name=\"{name}\" {secondary} index=2 validate=no");
    }

    private static void SetDhcp(string interfaceName)
    {
        RunNetsh($"interface ipv4 set dnsservers name=\"{Escape(interfaceName)}\" source=dhcp");
    }

    /// <summary>
    /// Double quotes are removed so an adapter name cannot close the quoted name= argument.
    /// </summary>
    private static string Escape(string name) => name.Replace("\"", "");

    private static void RunNetsh(string args)
    {
        try
        {
            var startInfo = new ProcessStartInfo("netsh", args)
            {
                CreateNoWindow = true, UseShellExecute = false,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true, RedirectStandardError = true };
            using var p = Process.Start(startInfo);
            // The wait is capped at 8 seconds. The exit code and output are not examined, so a
            // failed command only shows up at the next DnsMatches check.
            p?.WaitForExit(8000);
        }
        catch { }
    }
}
