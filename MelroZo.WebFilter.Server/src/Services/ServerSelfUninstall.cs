/*
 * Uninstalls the product by writing a temporary batch script and starting it hidden, so the
 * removal carries on apart from the calling process. The script kills the product processes and
 * stops and deletes the product services and the WinDivert services. It then deletes the firewall
 * rules, removes the install and data folders and the desktop shortcuts, and finally deletes
 * itself. The server root comes from an install marker file when one is readable, otherwise from
 * Program Files.
 */
using System.Diagnostics;
using System.IO;
using System.Text;

namespace MelroZo.WebFilter.Server.Services;

/// <summary>Admin/Sunucu panelinden kaldırma: servisleri durdurup ProgramData + Program Files temizler.</summary>
public static class ServerSelfUninstall
{
    public const string ServerService = "MelroZoWebFiltre.Server";
    public const string ClientService = "MelroZoWebFiltre.Client";

    public static void Schedule(int listenPort)
    {
        var dataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MelroZoWebFiltre");
        var programRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "MelroZoWebFiltre");
        // The Server and Admin folders follow the marker's root, while Client is always taken
        // under Program Files.
        var serverRoot = TryLoadServerRoot() ?? programRoot;
        var serverDir = Path.Combine(serverRoot, "Server");
        var adminDir = Path.Combine(serverRoot, "Admin");
        var clientDir = Path.Combine(programRoot, "Client");
        var publicDesktop = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
        var userDesktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        var scriptPath = Path.Combine(Path.GetTempPath(), "melrozo-server-uninstall.bat");

        var sb = new StringBuilder();
        sb.AppendLine("@echo off");
        sb.AppendLine("chcp 65001 >nul"); // betik UTF-8 yazılır; Türkçe harfli yollar OEM kod sayfasında bozulmasın
        // Waits 4 seconds before killing processes, giving the caller a moment after Schedule
        // returns.
        sb.AppendLine("timeout /t 4 /nobreak >nul");
        sb.AppendLine("taskkill /f /im MelroZo.WebFilter.Admin.exe >nul 2>&1");
        sb.AppendLine("taskkill /f /im MelroZo.WebFilter.Server.exe >nul 2>&1");
        sb.AppendLine("taskkill /f /im MelroZo.WebFilter.Client.exe >nul 2>&1");
        sb.AppendLine($"sc stop {ServerService} >nul 2>&1");
        sb.AppendLine($"sc delete {ServerService} >nul 2>&1");
        sb.AppendLine($"sc stop {ClientService} >nul 2>&1");
        sb.AppendLine($"sc delete {ClientService} >nul 2>&1");
        sb.AppendLine("sc stop WinDivert1.4 >nul 2>&1");
        sb.AppendLine("sc delete WinDivert1.4 >nul 2>&1");
        sb.AppendLine("sc stop WinDivert >nul 2>&1");
        sb.AppendLine("sc delete WinDivert >nul 2>&1");
        // A second pause lets killed processes and stopped services let go of their files before
        // the folders are removed.
        sb.AppendLine("timeout /t 2 /nobreak >nul");
        foreach (var port in DistinctPorts(listenPort))
            sb.AppendLine($"netsh advfirewall firewall delete rule name=\"MelroZoWebFiltre Server {port}\" >nul 2>&1");

        AppendRmdir(sb, serverDir);
        AppendRmdir(sb, adminDir);
        AppendRmdir(sb, clientDir);
        AppendRmdir(sb, dataRoot);
        // Child folders are removed before their parents. If the marker root equals Program Files,
        // that folder is simply tried twice, and any error is hidden by the redirect.
        AppendRmdir(sb, serverRoot);
        AppendRmdir(sb, programRoot);

        if (!string.IsNullOrWhiteSpace(publicDesktop))
            sb.AppendLine($"del /f /q \"{Path.Combine(publicDesktop, "MelroZo Web Filtre Admin.lnk")}\" >nul 2>&1");
        if (!string.IsNullOrWhiteSpace(userDesktop))
            sb.AppendLine($"del /f /q \"{Path.Combine(userDesktop, "MelroZo Web Filtre Admin.lnk")}\" >nul 2>&1");

        // %~f0 expands to the script's own full path, so the batch file deletes itself as its last
        // step.
        sb.AppendLine("del \"%~f0\"");
        File.WriteAllText(scriptPath, sb.ToString(), Encoding.Default);
        Process.Start(new ProcessStartInfo
        {
            FileName = scriptPath,
            CreateNoWindow = true,
            UseShellExecute = true,
            WindowStyle = ProcessWindowStyle.Hidden,
        });
    }

    /// <summary>
    /// Yields the given port first, then 33333 and 9080 unless either equals it. For port 9080 the
    /// sequence is 9080, 33333.
    /// </summary>
    private static IEnumerable<int> DistinctPorts(int listenPort)
    {
        yield return listenPort;
        if (listenPort != 33333) yield return 33333;
        if (listenPort != 9080) yield return 9080;
    }

    private static void AppendRmdir(StringBuilder sb, string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        sb.AppendLine($"rmdir /s /q \"{path}\" >nul 2>&1");
    }

    private static string? TryLoadServerRoot()
    {
        try
        {
            var marker = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MelroZoWebFiltre", "install-path.json");
            if (!File.Exists(marker)) return null;
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(marker));
            if (doc.RootElement.TryGetProperty("serverRoot", out var el))
            {
                var root = el.GetString();
                // A path with a quote, percent sign or line break is rejected, because it would
                // end the quoted batch argument, trigger variable expansion or start a new
                // command. The caller then falls back to Program Files.
                if (root is not null && root.IndexOfAny(new[] { '"', '%', '\r', '\n' }) >= 0)
                    return null;
                return root;
            }
        }
        catch { }
        // A missing file, a missing property or any read or parse failure also gives null.
        return null;
    }
}
