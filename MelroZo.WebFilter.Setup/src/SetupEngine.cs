/*
 * Supports an installer for a web filter that has a client and a server Windows service. It picks,
 * checks and remembers a server install folder on a local disk, copies payload folders into place,
 * and retries locked files while killing processes and stopping WinDivert services that may hold
 * them. It registers services through sc.exe, sets folder permissions, and writes JSON connection
 * settings under ProgramData. The machine's file system and service registry are the only shared
 * state. Every external tool (sc.exe, taskkill, icacls, netsh, reg) goes through RunExit, so a
 * tool that hangs is killed after 45 seconds and gives -1.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
namespace MelroZo.WebFilter.Setup;

internal static class SetupEngine
{
    /// <summary>
    /// Service names passed to sc.exe and ServiceController; StopDeleteService and
    /// ReleaseInstallLocks look services up by these exact strings.
    /// </summary>
    public const string ClientService = "MelroZoWebFiltre.Client";
    public const string ServerService = "MelroZoWebFiltre.Server";

    /// <summary>
    /// Client files always live here; only the server and admin folders can move to another drive
    /// through the server root helpers below.
    /// </summary>
    public static string InstallRoot =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "MelroZoWebFiltre");

    /// <summary>Client dosyaları — her zaman ProgramFiles kökünde kalır.</summary>
    public static string ClientDir => Path.Combine(InstallRoot, "Client");

    public static string DefaultServerRoot => InstallRoot;

    /// <summary>
    /// Normalizes first, so callers can pass a bare drive folder: "D:\Apps" gives
    /// "D:\Apps\MelroZoWebFiltre\Server".
    /// </summary>
    public static string ServerDirUnder(string root) => Path.Combine(NormalizeServerRoot(root), "Server");

    public static string AdminDirUnder(string root) => Path.Combine(NormalizeServerRoot(root), "Admin");

    /// <summary>
    /// The remembered server root is stored here, outside the install folder, so it is still there
    /// after that folder is replaced.
    /// </summary>
    public static string InstallPathConfig =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "MelroZoWebFiltre", "install-path.json");

    /// <summary>
    /// Makes sure the path ends in a MelroZoWebFiltre folder, so running it twice gives the same
    /// result. "D:\Apps\" becomes "D:\Apps\MelroZoWebFiltre". "E:\MelroZoWebFiltre\" only loses its
    /// trailing slash, because the name check ignores case.
    /// </summary>
    public static string NormalizeServerRoot(string? path)
    {
        // A null or blank path falls back to the Program Files root.
        var p = string.IsNullOrWhiteSpace(path) ? DefaultServerRoot : path.Trim();
        p = Path.GetFullPath(p.TrimEnd('\\', '/'));
        if (!string.Equals(Path.GetFileName(p.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)),
                "MelroZoWebFiltre",
                StringComparison.OrdinalIgnoreCase))
            p = Path.Combine(p, "MelroZoWebFiltre");
        return p;
    }

    public static void SaveServerInstallRoot(string root) =>
        WriteJson(InstallPathConfig, new { serverRoot = NormalizeServerRoot(root) });

    /// <summary>
    /// Returns null when the file is missing, is not valid JSON, has no serverRoot key, or holds a
    /// non-string value, because GetString throws and the catch swallows it.
    /// </summary>
    public static string? LoadServerInstallRoot()
    {
        try
        {
            if (!File.Exists(InstallPathConfig))
                return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(InstallPathConfig));
            if (doc.RootElement.TryGetProperty("serverRoot", out var e))
                return e.GetString();
        }
        catch { }

        return null;
    }

    /// <summary>
    /// The label is what a list or combo box shows, because ToString returns it. FreeBytes is kept
    /// separately so the list can be sorted.
    /// </summary>
    public sealed record DriveChoice(string Root, string Label, long FreeBytes)
    {
        public override string ToString() => Label;
    }

    /// <summary>
    /// Drives that are not ready, are not fixed, or throw while being read are skipped, so the list
    /// can be empty.
    /// </summary>
    public static List<DriveChoice> ListFixedDrives()
    {
        var list = new List<DriveChoice>();
        foreach (var d in DriveInfo.GetDrives())
        {
            try
            {
                if (!d.IsReady || d.DriveType != DriveType.Fixed)
                    continue;
                // Divides by 2^30, so 53,687,091,200 free bytes shows as "50.0 GB".
                var freeGb = d.AvailableFreeSpace / 1_073_741_824.0;
                var totalGb = d.TotalSize / 1_073_741_824.0;
                var label = $"{d.Name.TrimEnd('\\')}  —  {freeGb:0.0} GB boş / {totalGb:0.0} GB";
                list.Add(new DriveChoice(d.RootDirectory.FullName, label, d.AvailableFreeSpace));
            }
            catch { }
        }

        // Most free space first; SuggestServerRoot relies on this order.
        return list.OrderByDescending(x => x.FreeBytes).ToList();
    }

    /// <summary>
    /// Order of preference: the remembered root, if its drive still exists; then the fixed drive
    /// with the most free space that is not the Program Files drive; then the roomiest drive; then
    /// the Program Files root if no fixed drive is found. Example: C: holds Program Files and D:
    /// has 200 GB free, so the result is "D:\MelroZoWebFiltre".
    /// </summary>
    public static string SuggestServerRoot()
    {
        var remembered = LoadServerInstallRoot();
        if (!string.IsNullOrWhiteSpace(remembered))
        {
            try
            {
                var root = Path.GetPathRoot(remembered);
                if (!string.IsNullOrEmpty(root) && Directory.Exists(root))
                    return NormalizeServerRoot(remembered);
            }
            catch { }
        }

        var drives = ListFixedDrives();
        if (drives.Count == 0)
            return DefaultServerRoot;

        // GetPathRoot gives "C:\" in the same form as DriveInfo.RootDirectory.FullName, so the
        // case-insensitive comparison below can match.
        var pf = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
        var other = drives.FirstOrDefault(d =>
            !string.Equals(d.Root, pf, StringComparison.OrdinalIgnoreCase));
        var pick = other ?? drives[0];
        return Path.Combine(pick.Root, "MelroZoWebFiltre");
    }

    /// <summary>
    /// Throws InvalidOperationException with a user-facing message instead of returning a result,
    /// so callers can show ex.Message directly.
    /// </summary>
    public static void ValidateServerInstallPath(string root)
    {
        var full = NormalizeServerRoot(root);
        var driveRoot = Path.GetPathRoot(full);
        if (string.IsNullOrWhiteSpace(driveRoot) || !Path.IsPathRooted(full))
            throw new InvalidOperationException("Geçerli bir kurulum yolu girin (örnek: D:\\MelroZoWebFiltre).");

        var drive = new DriveInfo(driveRoot);
        if (!drive.IsReady)
            throw new InvalidOperationException("Disk hazır değil: " + driveRoot);
        // Removable disks are allowed; network and other drive types are rejected.
        if (drive.DriveType is not (DriveType.Fixed or DriveType.Removable))
            throw new InvalidOperationException("Ağ sürücüsüne kurulum desteklenmiyor. Yerel disk seçin.");
        // The limit is 400 MiB, which is 419,430,400 bytes.
        if (drive.AvailableFreeSpace < 400L * 1024 * 1024)
            throw new InvalidOperationException($"Yetersiz disk alanı ({driveRoot}). En az ~400 MB boş alan gerekir.");
    }

    /// <summary>
    /// Accepts the folder only if it holds at least one .exe at its top level, so an empty or
    /// partly extracted folder counts as missing.
    /// </summary>
    public static string FindPayload(string folder, Action<string>? progress = null)
    {
        var extracted = EmbeddedPayload.EnsureExtracted(progress);
        var path = Path.Combine(extracted, folder);
        if (Directory.Exists(path) && Directory.EnumerateFiles(path, "*.exe", SearchOption.TopDirectoryOnly).Any())
            return path;
        throw new DirectoryNotFoundException(folder + " dosyalari yok. Tek dosya Setup icindeki payload eksik (yeniden publish edin).");
    }

    /// <summary>
    /// With cleanDest, a delete that fails is ignored and the copy then overwrites in place. Files
    /// are never removed from dest except by that delete.
    /// </summary>
    public static void CopyDirectory(string source, string dest, bool cleanDest = false)
    {
        if (cleanDest && Directory.Exists(dest))
        {
            try { Directory.Delete(dest, true); }
            catch { }
        }

        Directory.CreateDirectory(dest);
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(source, file);
            var target = Path.Combine(dest, rel);
            // Creates each subfolder before copying into it, because File.Copy does not create
            // folders.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            CopyFileWithRetry(file, target);
        }
    }

    /// <summary>
    /// WinDivert files get 4 attempts 500 ms apart. Other files get 14 attempts that wait 450 ms
    /// times the attempt number, capped at 6: 450, 900, 1350 ms and so on, up to 2700 ms.
    /// </summary>
    private static void CopyFileWithRetry(string source, string target)
    {
        var winDivert = IsWinDivertLockFile(target);
        var maxAttempts = winDivert ? 4 : 14;
        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            try
            {
                // Clears a read-only flag left on an earlier copy, since overwriting a read-only
                // target fails.
                if (File.Exists(target))
                {
                    try { File.SetAttributes(target, FileAttributes.Normal); }
                    catch { }
                }

                File.Copy(source, target, overwrite: true);
                return;
            }
            catch (IOException) when (attempt < maxAttempts)
            {
                // For ordinary files, an IOException on attempts 2, 5, 8 and 11 also stops the
                // WinDivert services. Attempts 2, 5 and 8 also kill the product's own processes
                // and Core Temp.
                if (winDivert || attempt is 2 or 5 or 8 or 11)
                    StopWinDivertDriver();
                if (!winDivert && attempt is 2 or 5 or 8)
                {
                    ForceKillApp("MelroZo.WebFilter.Admin");
                    ForceKillApp("MelroZo.WebFilter.Server");
                    ForceKillApp("MelroZo.WebFilter.Client");
                    StopCoreTemp();
                }

                Thread.Sleep(winDivert ? 500 : 450 * Math.Min(attempt, 6));
            }
            catch (UnauthorizedAccessException) when (attempt < maxAttempts)
            {
                if (winDivert)
                    StopWinDivertDriver();
                if (!winDivert && attempt is 2 or 5)
                {
                    ForceKillApp("MelroZo.WebFilter.Admin");
                    ForceKillApp("MelroZo.WebFilter.Client");
                    StopCoreTemp();
                }

                Thread.Sleep(winDivert ? 500 : 450 * Math.Min(attempt, 6));
            }
            catch (IOException) when (attempt >= maxAttempts && winDivert)
            {
                break;
            }
            catch (UnauthorizedAccessException) when (attempt >= maxAttempts && winDivert)
            {
                break;
            }
        }

        // A WinDivert file that could not be replaced but already exists is kept as it is, and
        // setup goes on.
        if (winDivert && File.Exists(target))
            return;

        throw new IOException(
            "Dosya kilitli, kopyalanamadı:\n" + target + "\n\nClient servisini / Core Temp / WinDivert'i kapatıp Setup'ı tekrar deneyin.");
    }

    private static bool IsWinDivertLockFile(string path)
    {
        var name = Path.GetFileName(path);
        return name.Equals("WinDivert64.sys", StringComparison.OrdinalIgnoreCase)
               || name.Equals("WinDivert.sys", StringComparison.OrdinalIgnoreCase)
               || name.Equals("WinDivert.dll", StringComparison.OrdinalIgnoreCase);
    }

    private static bool FilesLikelySame(string a, string b)
    {
        try
        {
            var ia = new FileInfo(a);
            var ib = new FileInfo(b);
            return ia.Exists && ib.Exists && ia.Length == ib.Length;
        }
        catch { return false; }
    }

    /// <summary>
    /// Tries several service names in turn. sc.exe failures and missing services are ignored, and
    /// each wait is capped at 3 seconds.
    /// </summary>
    public static void StopWinDivertDriver()
    {
        foreach (var name in new[] { "WinDivert1.4", "WinDivert14", "WinDivert1.0", "WinDivert" })
        {
            RunExit("sc.exe", $"stop \"{name}\"");
            try
            {
                using var sc = new ServiceController(name);
                try { sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(3)); }
                catch { }
            }
            catch { }
        }

        Thread.Sleep(400);
    }

    /// <summary>Dosya kopyalama / onceki Setup release — Core Temp kilidi (Process.Kill ile yetmez).</summary>
    public static void StopCoreTemp()
    {
        ForceKillApp("Core Temp");
        ForceKillApp("Core Temp.exe");
        RunExit("taskkill", "/F /IM \"Core Temp.exe\"");
        Thread.Sleep(400);
    }

    /// <summary>Aktif kurulumdaki çalışan exe’ları yolla kilitleme kontrolü.</summary>
    public static void ReleaseInstallLocks(bool serverSide)
    {
        StopCoreTemp();

        if (serverSide)
        {
            // StopDeleteService also deletes the service registration, so the server service has
            // to be installed again after this.
            try { StopDeleteService(ServerService); } catch { }
            ForceKillApp("MelroZo.WebFilter.Server");
            ForceKillApp("MelroZo.WebFilter.Admin");
            ForceKillApp("MelroZo.WebFilter.Admin.exe");
            ForceKillApp("MelroZo.WebFilter.Server.exe");
        }
        else
        {
            try { StopDeleteService(ClientService); } catch { }
            ForceKillApp("MelroZo.WebFilter.Client");
            ForceKillApp("MelroZo.WebFilter.Client.exe");
            // Client icinden ciadpi/winws barindiriliyordu; kopyada win32 kilit
            ForceKillApp("winws");
            ForceKillApp("winws.exe");
            ForceKillApp("ciadpi");
            ForceKillApp("ciadpi.exe");
            StopCoreTemp();
            StopWinDivertDriver();
        }

        Thread.Sleep(1500);
        if (serverSide)
        {
            ForceKillApp("MelroZo.WebFilter.Admin");
            ForceKillApp("MelroZo.WebFilter.Server");
            StopCoreTemp();
            Thread.Sleep(500);
            return;
        }

        ForceKillApp("MelroZo.WebFilter.Client");
        StopCoreTemp();
        StopWinDivertDriver();
        Thread.Sleep(800);
    }

    /// <summary>
    /// Accepts "Name" or "Name.exe". Any name containing "Setup" is refused, so the installer never
    /// kills itself or another setup.
    /// </summary>
    public static void ForceKillApp(string processNameOrExe)
    {
        var baseName = processNameOrExe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? Path.GetFileNameWithoutExtension(processNameOrExe)
            : processNameOrExe;
        if (string.IsNullOrWhiteSpace(baseName) ||
            baseName.Contains("Setup", StringComparison.OrdinalIgnoreCase))
            return;

        var selfId = Environment.ProcessId;
        var selfName = Process.GetCurrentProcess().ProcessName;
        KillProcessesByName(baseName, selfId);
        // Skips taskkill when the name matches this process, because taskkill by image name would
        // also end the installer.
        if (!string.Equals(baseName, selfName, StringComparison.OrdinalIgnoreCase))
            RunExit("taskkill", $"/F /IM \"{baseName}.exe\"");

        // Checks again up to 15 times, 200 ms apart, killing anything that survived or reappeared,
        // except this process.
        for (var i = 0; i < 15; i++)
        {
            var procs = Process.GetProcessesByName(baseName)
                .Where(p => p.Id != selfId)
                .ToArray();
            if (procs.Length == 0)
                break;
            foreach (var p in procs)
            {
                try { p.Kill(false); p.WaitForExit(2000); }
                catch { }
                finally { p.Dispose(); }
            }

            Thread.Sleep(200);
        }
    }

    /// <summary>
    /// Skips exceptPid and any process whose name contains "Setup". Failures on single processes
    /// are swallowed so one protected process does not stop the others.
    /// </summary>
    private static void KillProcessesByName(string processName, int? exceptPid = null)
    {
        try
        {
            foreach (var p in Process.GetProcessesByName(processName))
            {
                try
                {
                    if (exceptPid.HasValue && p.Id == exceptPid.Value)
                        continue;
                    if (p.ProcessName.Contains("Setup", StringComparison.OrdinalIgnoreCase))
                        continue;
                    p.Kill(false);
                    p.WaitForExit(3000);
                }
                catch { }
                finally { p.Dispose(); }
            }
        }
        catch { }
    }

    /// <summary>
    /// Checks for the files a self-contained .NET publish puts next to the exe. "Foo.exe" needs
    /// "Foo.deps.json", coreclr.dll and hostfxr.dll in the same folder.
    /// </summary>
    public static void EnsureSelfContainedRuntime(string appDir, string exeName)
    {
        var exe = Path.Combine(appDir, exeName);
        var coreclr = Path.Combine(appDir, "coreclr.dll");
        var hostfxr = Path.Combine(appDir, "hostfxr.dll");
        var deps = Path.Combine(appDir, Path.GetFileNameWithoutExtension(exeName) + ".deps.json");
        if (!File.Exists(exe) || !File.Exists(coreclr) || !File.Exists(hostfxr) || !File.Exists(deps))
            throw new InvalidOperationException(
                "Kurulum dosyalari eksik (" + appDir + "). coreclr/hostfxr/deps.json bulunamadi. Setup'i yeniden publish edin.");
    }

    /// <summary>
    /// Returns the first IPv4 address on an up, non-loopback adapter that is Ethernet by type or
    /// has Ethernet in its description or name. If there is none, it returns the first such address
    /// on any other adapter, or null. 169.254.x.x link-local addresses are skipped.
    /// </summary>
    public static string? DetectLanIp()
    {
        string? fallback = null;
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up ||
                nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                continue;
            foreach (var addr in nic.GetIPProperties().UnicastAddresses)
            {
                if (addr.Address.AddressFamily != AddressFamily.InterNetwork)
                    continue;
                var ip = addr.Address.ToString();
                if (ip.StartsWith("169.254.", StringComparison.Ordinal))
                    continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet ||
                    nic.Description.Contains("Ethernet", StringComparison.OrdinalIgnoreCase) ||
                    nic.Name.Contains("Ethernet", StringComparison.OrdinalIgnoreCase))
                    return ip;
                fallback ??= ip;
            }
        }

        return fallback;
    }

    /// <summary>
    /// Blank entries are skipped. The icacls failures are ignored, because Run discards exit codes
    /// and the catch swallows start failures.
    /// </summary>
    public static void EnsureWritableDataDir(params string[] dirs)
    {
        foreach (var d in dirs)
        {
            if (string.IsNullOrWhiteSpace(d))
                continue;
            Directory.CreateDirectory(d);
            try
            {
                // Turns inheritance on and grants the well-known LocalSystem, Administrators and
                // Users SIDs full, full and read/execute rights. (OI)(CI) makes the grants inherit
                // to files and subfolders created later, and /C keeps going past errors.
                Run("icacls", $"\"{d}\" /inheritance:e /grant *S-1-5-18:(OI)(CI)(F) /C");
                Run("icacls", $"\"{d}\" /grant *S-1-5-32-544:(OI)(CI)(F) /C");
                Run("icacls", $"\"{d}\" /grant *S-1-5-32-545:(OI)(CI)(RX) /C");
            }
            catch { }

            try
            {
                // Only top-level files get explicit grants and lose their read-only flag;
                // subfolders depend on inheritance.
                foreach (var file in Directory.EnumerateFiles(d, "*", SearchOption.TopDirectoryOnly))
                {
                    try
                    {
                        var attr = File.GetAttributes(file);
                        if (attr.HasFlag(FileAttributes.ReadOnly))
                            File.SetAttributes(file, attr & ~FileAttributes.ReadOnly);
                        Run("icacls", $"\"{file}\" /grant *S-1-5-18:(F) *S-1-5-32-544:(F) *S-1-5-32-545:(RX) /C");
                    }
                    catch { }
                }
            }
            catch { }
        }
    }

    /// <summary>ProgramData SQLite: eski WAL/lock temizle, kirik yazi izinlerini duzelt.</summary>
    public static void PrepareSqliteDataDir(string dataDir)
    {
        Directory.CreateDirectory(dataDir);
        EnsureWritableDataDir(dataDir);
        foreach (var stale in new[] { "server.db-wal", "server.db-shm", "client.db-wal", "client.db-shm", "client-cache.db-wal", "client-cache.db-shm" })
        {
            var p = Path.Combine(dataDir, stale);
            try { if (File.Exists(p)) File.Delete(p); } catch { }
        }

        foreach (var f in new[] { "server.db", "license.json", "client-cache.db", "client.json", "admin.json" })
        {
            var path = Path.Combine(dataDir, f);
            if (!File.Exists(path))
                continue;
            try
            {
                var attr = File.GetAttributes(path);
                if (attr.HasFlag(FileAttributes.ReadOnly))
                    File.SetAttributes(path, attr & ~FileAttributes.ReadOnly);
            }
            catch { }
        }
    }

    /// <summary>
    /// Order: check the runtime files, remove any old registration, create, set the description and
    /// restart policy, write AppDirectory, then optionally start and wait up to 30 seconds.
    /// </summary>
    public static void InstallWindowsService(string name, string displayName, string exe, bool startNow)
    {
        if (!File.Exists(exe))
            throw new FileNotFoundException("Servis exe bulunamadı", exe);

        var appDir = Path.GetDirectoryName(exe)!;
        EnsureSelfContainedRuntime(appDir, Path.GetFileName(exe));

        StopDeleteService(name);
        // sc.exe needs a space after "binPath=" and "start=". The exe path is wrapped in escaped
        // quotes so a path with spaces is stored as one quoted command.
        var scArgs = $"create \"{name}\" binPath= \"\\\"{exe}\\\"\" start= auto DisplayName= \"{displayName}\"";
        var scCode = RunExit("sc.exe", scArgs);
        if (scCode != 0)
        {
            // Silinme kuyrukta kaldıysa ikinci deneme
            Thread.Sleep(2000);
            StopDeleteService(name);
            scCode = RunExit("sc.exe", scArgs);
            if (scCode != 0)
                throw new InvalidOperationException(
                    $"Servis kaydı oluşturulamadı ({name}). sc create kod={scCode}. Yönetici olarak çalıştırın.");
        }

        RunExit("sc.exe", $"description \"{name}\" \"MelroZo Web Filtre\"");
        // reset= 0 with restart/5000 tells the service manager to restart the service 5 seconds
        // after each failure.
        RunExit("sc.exe", $"failure \"{name}\" reset= 0 actions= restart/5000");

        // AppDirectory: çalışma dizini runtime kökü.
        RunExit("reg", $"add \"HKLM\\SYSTEM\\CurrentControlSet\\Services\\{name}\\Parameters\" /v AppDirectory /t REG_SZ /d \"{appDir}\" /f");

        if (!startNow)
            return;
        try
        {
            using var sc = new ServiceController(name);
            sc.Start();
            if (!WaitUntilRunning(sc, TimeSpan.FromSeconds(30)))
            {
                sc.Refresh();
                throw new InvalidOperationException(
                    BuildServiceFailMessage(name, sc.Status, exe));
            }
        }
        catch (InvalidOperationException ex) when (
            ex.Message.Contains("Cannot start service", StringComparison.OrdinalIgnoreCase)
            || ex.Message.Contains("servis", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                BuildServiceFailMessage(name, ServiceControllerStatus.Stopped, exe), ex);
        }
        catch (InvalidOperationException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                BuildServiceFailMessage(name, ServiceControllerStatus.Stopped, exe) + " " + ex.Message,
                ex);
        }
    }

    private static string BuildServiceFailMessage(string name, ServiceControllerStatus status, string exe) =>
        $"Servis başlatılamadı ({name}). Durum: {status}.\n"
        + $"Yol: {exe}\n"
        + "Kontrol: Event Viewer → Application (.NET Runtime). Sık nedenler: eksik deps.json/coreclr, SQLite readonly (ProgramData izin), port kullanımda.";

    /// <summary>
    /// Checks every 400 ms. A service that reaches Stopped or StopPending gets one 800 ms grace
    /// check instead of the full timeout, and a query that throws counts as not running.
    /// </summary>
    private static bool WaitUntilRunning(ServiceController sc, TimeSpan timeout)
    {
        var end = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < end)
        {
            try
            {
                sc.Refresh();
                if (sc.Status == ServiceControllerStatus.Running)
                    return true;
                if (sc.Status is ServiceControllerStatus.Stopped or ServiceControllerStatus.StopPending)
                {
                    Thread.Sleep(800);
                    sc.Refresh();
                    return sc.Status == ServiceControllerStatus.Running;
                }
            }
            catch
            {
                return false;
            }

            Thread.Sleep(400);
        }

        try { sc.Refresh(); } catch { }
        return sc.Status == ServiceControllerStatus.Running;
    }

    /// <summary>
    /// Safe to call when the service does not exist: the lookup throws, is swallowed, and the
    /// deletion steps still run.
    /// </summary>
    public static void StopDeleteService(string name)
    {
        // MarkForDelete hatasını önlemek için sırayla dur → servis süreci → bekle → delete
        try
        {
            using var sc = new ServiceController(name);
            sc.Refresh();
            if (sc.Status != ServiceControllerStatus.Stopped)
            {
                try { sc.Stop(); }
                catch { }
                try { sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(12)); }
                catch { }
            }
        }
        catch { }

        // Kills every product process no matter which service name was given, because a process
        // still running can leave the service marked for deletion.
        KillProcessesByName("MelroZo.WebFilter.Server");
        KillProcessesByName("MelroZo.WebFilter.Client");
        KillProcessesByName("MelroZo.WebFilter.Admin");
        StopCoreTemp();

        RunExit("sc.exe", $"delete \"{name}\"");
        // Waits up to 40 × 250 ms = 10 seconds. Reading Status throws once the service is gone,
        // and that ends the wait.
        for (var i = 0; i < 40; i++)
        {
            try
            {
                using var sc = new ServiceController(name);
                sc.Refresh();
                _ = sc.Status;
                Thread.Sleep(250);
            }
            catch
            {
                break; // servis yok
            }
        }
    }

    /// <summary>
    /// Deletes any rule with the same name before adding one, so running setup again does not stack
    /// duplicate rules for the port.
    /// </summary>
    public static void EnsureFirewall(int port)
    {
        var ruleName = $"MelroZoWebFiltre Server {port}";
        Run("netsh", $"advfirewall firewall delete rule name=\"{ruleName}\"");
        Run("netsh", $"advfirewall firewall add rule name=\"{ruleName}\" dir=in action=allow protocol=TCP localport={port}");
    }

    /// <summary>
    /// Writes the shortcut to both the all-users and the current user's desktops through the
    /// WScript.Shell COM object, using late binding. A failure on one desktop does not stop the
    /// other.
    /// </summary>
    public static void CreateDesktopShortcut(string name, string target)
    {
        var roots = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
        };
        foreach (var desktop in roots)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(desktop))
                    continue;
                Directory.CreateDirectory(desktop);
                var link = Path.Combine(desktop, $"{name}.lnk");
                var type = Type.GetTypeFromProgID("WScript.Shell");
                if (type is null)
                    continue;
                dynamic shell = Activator.CreateInstance(type)!;
                dynamic sc = shell.CreateShortcut(link);
                sc.TargetPath = target;
                sc.WorkingDirectory = Path.GetDirectoryName(target) ?? "";
                sc.Description = name;
                sc.Save();
            }
            catch { }
        }
    }

    public static void Launch(string exe, string workDir)
    {
        // Shell execute starts the exe like a double-click, with no redirection, and does not wait
        // for it.
        Process.Start(new ProcessStartInfo { FileName = exe, WorkingDirectory = workDir, UseShellExecute = true });
    }

    /// <summary>
    /// For commands whose exit code does not matter. Start failures from Process.Start still throw.
    /// </summary>
    public static void Run(string file, string args) => RunExit(file, args);

    /// <summary>
    /// Returns -1 if no process was started or if it is still running after 45 seconds, in which
    /// case its whole process tree is killed.
    /// </summary>
    public static int RunExit(string file, string args)
    {
        using var p = Process.Start(new ProcessStartInfo
        {
            FileName = file,
            Arguments = args,
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        });
        if (p is null)
            return -1;
        // Output is read asynchronously and thrown away, so a talkative tool cannot fill the
        // redirect buffers and block while WaitForExit is waiting.
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        if (!p.WaitForExit(45000))
        {
            try { p.Kill(entireProcessTree: true); } catch { }
            return -1;
        }

        return p.ExitCode;
    }

    public static void WriteJson(string path, object obj)
    {
        // Creates the parent folder and overwrites any existing file with indented JSON.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(obj, new JsonSerializerOptions { WriteIndented = true }));
    }

    public static string ProgramDataRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "MelroZoWebFiltre");

    public static string ServerDataDir => Path.Combine(ProgramDataRoot, "Server");

    public static string AdminDataDir => Path.Combine(ProgramDataRoot, "Admin");

    public static string ClientDataDir => Path.Combine(ProgramDataRoot, "Client");

    public static string ServerDbPath => Path.Combine(ServerDataDir, "server.db");

    public static string LicensePath => Path.Combine(ServerDataDir, "license.json");

    /// <summary>
    /// Either file being present counts as an existing server install that should be kept.
    /// </summary>
    public static bool HasExistingServerData() =>
        File.Exists(ServerDbPath) || File.Exists(LicensePath);

    public static bool HasExistingClientConfig() =>
        File.Exists(Path.Combine(ClientDataDir, "client.json"))
        || File.Exists(Path.Combine(ClientDir, "client.json"));

    /// <summary>
    /// Keys are matched case-insensitively, and with duplicate keys the last one wins. Each value
    /// is cloned so it still works after the JsonDocument is disposed. A missing file, a non-object
    /// root or unreadable JSON gives null.
    /// </summary>
    public static Dictionary<string, JsonElement>? TryReadJsonObject(string path)
    {
        try
        {
            if (!File.Exists(path))
                return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return null;
            var map = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
            foreach (var prop in doc.RootElement.EnumerateObject())
                map[prop.Name] = prop.Value.Clone();
            return map;
        }
        catch { return null; }
    }

    public static string? TryGetString(Dictionary<string, JsonElement>? map, string key)
    {
        if (map == null || !map.TryGetValue(key, out var el))
            return null;
        // Values that are not strings come back as their JSON text, so the number 5 gives "5".
        return el.ValueKind == JsonValueKind.String ? el.GetString() : el.ToString();
    }

    /// <summary>
    /// Accepts a JSON integer or a numeric string: "8080" gives 8080, while 1.5 or "abc" give null.
    /// </summary>
    public static int? TryGetInt(Dictionary<string, JsonElement>? map, string key)
    {
        if (map == null || !map.TryGetValue(key, out var el))
            return null;
        if (el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var n))
            return n;
        if (el.ValueKind == JsonValueKind.String && int.TryParse(el.GetString(), out n))
            return n;
        return null;
    }

    /// <summary>Sunucunun okudugu server.json (veri klasoru; Admin'in kaydettigi); yoksa program klasorundeki kopya.</summary>
    public static Dictionary<string, JsonElement>? ReadServerListenConfig(string serverBinDir) =>
        TryReadJsonObject(Path.Combine(ServerDataDir, "server.json")) ?? TryReadJsonObject(Path.Combine(serverBinDir, "server.json"));

    public static int WriteServerListenConfig(string serverBinDir, int uiPort, string ethernetIp,
        Dictionary<string, JsonElement>? previousConfig)
    {
        var listenIp = "0.0.0.0";
        var p = uiPort is >= 1 and <= 65535 ? uiPort : 33333;
        var prevIp = TryGetString(previousConfig, "listenIp");
        if (!string.IsNullOrWhiteSpace(prevIp))
            listenIp = prevIp;

        // Onceki dosyadaki diger anahtarlar (or. hashrateApiKey) korunur.
        var cfg = new Dictionary<string, object?>();
        foreach (var prev in new[] { previousConfig, TryReadJsonObject(Path.Combine(ServerDataDir, "server.json")) })
            foreach (var kv in prev ?? []) cfg[kv.Key] = kv.Value;
        cfg["listenIp"] = listenIp; cfg["listenPort"] = p; cfg["ethernetIp"] = ethernetIp;
        WriteJson(Path.Combine(serverBinDir, "server.json"), cfg);
        WriteJson(Path.Combine(ServerDataDir, "server.json"), cfg);
        return p;
    }

    /// <summary>
    /// The admin file is rewritten with only serverUrl and ethernetIp. With preserveExisting, a
    /// non-blank earlier serverUrl replaces the loopback default built from listenPort.
    /// </summary>
    public static void WriteAdminConnectionConfig(string ethernetIp, int listenPort, bool preserveExisting)
    {
        var adminPath = Path.Combine(AdminDataDir, "admin.json");
        var previous = TryReadJsonObject(adminPath);
        var serverUrl = $"http://127.0.0.1:{listenPort}";
        if (preserveExisting)
        {
            var prevUrl = TryGetString(previous, "serverUrl");
            if (!string.IsNullOrWhiteSpace(prevUrl))
                serverUrl = prevUrl;
        }

        WriteJson(adminPath, new { serverUrl, ethernetIp });
    }

    /// <summary>
    /// Writes the same content to the program folder and to ProgramData, so HasExistingClientConfig
    /// finds it in either place.
    /// </summary>
    public static void WriteClientConnectionConfig(string serverUrl)
    {
        object cfg = new { serverUrl };
        WriteJson(Path.Combine(ClientDir, "client.json"), cfg);
        WriteJson(Path.Combine(ClientDataDir, "client.json"), cfg);
    }

    public static (string? host, int? port) TryParseServerUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return (null, null);
        var s = url.Trim();
        if (!Uri.TryCreate(s, UriKind.Absolute, out var uri))
            return (null, null);
        return (uri.Host, uri.Port);
    }

    /// <summary>
    /// Builds a one-line message for the user, based only on which data files exist now.
    /// </summary>
    public static string CafeDataPreserveSummary(bool serverSide)
    {
        if (serverSide)
        {
            var parts = new List<string>();
            if (File.Exists(ServerDbPath)) parts.Add("siteler/kelimeler/ayarlar (server.db)");
            if (File.Exists(LicensePath)) parts.Add("lisans");
            if (parts.Count == 0)
                return "Ilk kurulum — yeni veritabani olusacak.";
            return "Korunan: " + string.Join(", ", parts);
        }

        if (!HasExistingClientConfig())
            return "Ilk client kurulumu.";
        return "Korunan: client baglanti ayari / yerel onbellek (ProgramData).";
    }
}
