/*
 * Persists a single IPv6 on/off setting and applies it to the interfaces SystemDnsLock reports as
 * managed, by toggling the ms_tcpip6 binding through PowerShell. The setting is stored as JSON
 * under the machine-wide application data folder. EnforceNow loads that setting when no config is
 * passed, checks each interface's IPv6 support and runs a command only when the support differs
 * from the setting. RestoreIpv6 saves the enabled state and then enforces it. Failures are
 * swallowed throughout, so EnforceNow's changed flag is the only signal callers get.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using MelroZo.WebFilter.Core.Vpn;

namespace MelroZo.WebFilter.Core.BlockPage;

public static class SystemIpv6Lock
{
    public static string ConfigPath
    {
        get
        {
            // The directory is created on every read of the path, so callers can write to the
            // returned file straight away.
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MelroZoWebFiltre", "Client");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "ipv6-lock.json");
        }
    }

    public static void SaveConfig(Config cfg)
    {
        try
        {
            // Writing to a temp file and then copying it over means a failed serialization or
            // write leaves the existing config untouched.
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
                // Property names match case-insensitively. A missing or unreadable file, or one
                // that deserializes to null, yields a default Config with Disabled false.
                var cfg = JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigPath), JsonOpts);
                if (cfg is not null) return cfg;
            }
        }
        catch { }
        return new Config();
    }

    public static bool EnforceNow(Config? cfg = null)
    {
        cfg ??= LoadConfig();
        bool changed = false;
        foreach (var name in SystemDnsLock.GetManagedInterfaceNames())
        {
            try
            {
                if (cfg.Disabled)
                {
                    // The disable command runs only while IPv6 is still bound, so repeated calls
                    // do nothing and return false.
                    if (IsIpv6Bound(name))
                    {
                        RunPs($"Disable-NetAdapterBinding -Name '{Escape(name)}' -ComponentID ms_tcpip6 -ErrorAction SilentlyContinue");
                        changed = true;
                    }
                    continue;
                }

                if (!IsIpv6Bound(name))
                {
                    RunPs($"Enable-NetAdapterBinding -Name '{Escape(name)}' -ComponentID ms_tcpip6 -ErrorAction SilentlyContinue");
                    changed = true;
                }
            }
            catch { }
        }
        return changed;
    }

    public static void RestoreIpv6()
    {
        try
        {
            SaveConfig(new Config { Disabled = false });
            EnforceNow(new Config { Disabled = false });
        }
        catch { }
    }

    private static bool IsIpv6Bound(string interfaceName)
    {
        try
        {
            var nic = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(x => string.Equals(x.Name, interfaceName, StringComparison.OrdinalIgnoreCase));
            // An interface that is not found, or a failed lookup, counts as bound. When Disabled
            // is set this still issues a disable command; otherwise nothing runs.
            if (nic is null) return true;
            return nic.Supports(System.Net.NetworkInformation.NetworkInterfaceComponent.IPv6);
        }
        catch { return true; }
    }

    /// <summary>
    /// Doubling single quotes keeps the interface name inside the single-quoted PowerShell string
    /// literal.
    /// </summary>
    private static string Escape(string name) => name.Replace("'", "''");

    private static void RunPs(string command)
    {
        try
        {
            // -EncodedCommand takes base64 of UTF-16LE text, which sidesteps quoting of the
            // command on the process command line.
            using var p = Process.Start(new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(command)),
                CreateNoWindow = true,
                UseShellExecute = false,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            // Waits at most 12 seconds; the process is not stopped if it runs longer.
            p?.WaitForExit(12000);
        }
        catch { }
    }

    private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public sealed class Config
    {
        public bool Disabled { get; set; }
    }
}
