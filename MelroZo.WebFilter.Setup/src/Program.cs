namespace MelroZo.WebFilter.Setup;

/// <summary>Kullanim: MelroZo.WebFilter.Setup [server [kok] [port] | client [sunucu-ip] [port]]</summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        Console.WriteLine("MelroZo Web Filtre Kurulum");
        if (!Environment.IsPrivilegedProcess)
        {
            Console.Error.WriteLine("Setup yönetici olarak çalıştırılmalı (sağ tık → Yönetici olarak çalıştır).");
            return 1;
        }

        var side = args.Length > 0 ? args[0] : Ask("Kurulum türü: server (Sunucu + Admin) / client", "server");
        try
        {
            switch (side.Trim().ToLowerInvariant())
            {
                case "server" or "sunucu": InstallServer(args); break;
                case "client" or "istemci": InstallClient(args); break;
                default:
                    Console.Error.WriteLine("Geçersiz seçim: server veya client yazın.");
                    return 2;
            }

            Console.WriteLine("Kurulum tamamlandı.");
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Kurulum hatası: " + ex.Message);
            return 1;
        }
    }

    private static void InstallServer(string[] args)
    {
        foreach (var d in SetupEngine.ListFixedDrives())
            Step("Disk: " + d.Label);
        var root = SetupEngine.NormalizeServerRoot(Arg(args, 1) ?? Ask("Kurulum klasörü", SetupEngine.SuggestServerRoot()));
        SetupEngine.ValidateServerInstallPath(root);
        Step(SetupEngine.CafeDataPreserveSummary(true));
        var update = SetupEngine.HasExistingServerData();

        var serverDir = SetupEngine.ServerDirUnder(root);
        var adminDir = SetupEngine.AdminDirUnder(root);
        var previous = SetupEngine.ReadServerListenConfig(serverDir);
        var port = int.TryParse(Arg(args, 2) ?? Ask("Port", (SetupEngine.TryGetInt(previous, "listenPort") ?? 33333).ToString()), out var p) ? p : 33333;
        var ethernetIp = SetupEngine.DetectLanIp();

        Step("Çalışan Server / Admin kapatılıyor...");
        SetupEngine.ReleaseInstallLocks(serverSide: true);
        Step("Dosyalar kopyalanıyor: " + root);
        SetupEngine.CopyDirectory(SetupEngine.FindPayload("Server", Step), serverDir, cleanDest: true);
        SetupEngine.CopyDirectory(SetupEngine.FindPayload("Admin", Step), adminDir, cleanDest: true);
        SetupEngine.SaveServerInstallRoot(root);
        SetupEngine.PrepareSqliteDataDir(SetupEngine.ServerDataDir);

        port = SetupEngine.WriteServerListenConfig(serverDir, port, ethernetIp!, previous);
        SetupEngine.WriteAdminConnectionConfig(ethernetIp!, port, preserveExisting: update);
        Step($"Güvenlik duvarı: TCP {port}");
        SetupEngine.EnsureFirewall(port);
        Step("Servis kuruluyor: " + SetupEngine.ServerService);
        SetupEngine.InstallWindowsService(SetupEngine.ServerService, "MelroZo Web Filtre Server",
            Path.Combine(serverDir, "MelroZo.WebFilter.Server.exe"), startNow: true);

        var adminExe = Path.Combine(adminDir, "MelroZo.WebFilter.Admin.exe");
        SetupEngine.CreateDesktopShortcut("MelroZo Web Filtre Admin", adminExe);
        Step("Admin açılıyor...");
        SetupEngine.Launch(adminExe, adminDir);
    }

    private static void InstallClient(string[] args)
    {
        Step(SetupEngine.CafeDataPreserveSummary(false));
        string? serverUrl = null;
        if (Arg(args, 1) is null && SetupEngine.HasExistingClientConfig())
        {
            foreach (var path in new[] { SetupEngine.ClientDataDir, SetupEngine.ClientDir })
            {
                var url = SetupEngine.TryGetString(SetupEngine.TryReadJsonObject(Path.Combine(path, "client.json")), "serverUrl");
                if (SetupEngine.TryParseServerUrl(url).host is not null) { serverUrl = url; break; }
            }
        }

        if (serverUrl is null)
        {
            var ip = Arg(args, 1) ?? Ask("Sunucu IP", "");
            var port = Arg(args, 2) ?? Ask("Port", "33333");
            serverUrl = $"http://{ip.Trim()}:{port.Trim()}";
            if (SetupEngine.TryParseServerUrl(serverUrl).host is not { Length: > 0 })
                throw new InvalidOperationException("Geçersiz sunucu adresi: " + serverUrl);
        }

        Step("Sunucu: " + serverUrl);
        Step("Çalışan Client kapatılıyor...");
        SetupEngine.ReleaseInstallLocks(serverSide: false);
        Step("Dosyalar kopyalanıyor: " + SetupEngine.ClientDir);
        SetupEngine.CopyDirectory(SetupEngine.FindPayload("Client", Step), SetupEngine.ClientDir);
        SetupEngine.PrepareSqliteDataDir(SetupEngine.ClientDataDir);
        SetupEngine.WriteClientConnectionConfig(serverUrl);
        Step("Servis kuruluyor: " + SetupEngine.ClientService);
        SetupEngine.InstallWindowsService(SetupEngine.ClientService, "MelroZo Web Filtre Client",
            Path.Combine(SetupEngine.ClientDir, "MelroZo.WebFilter.Client.exe"), startNow: true);
    }

    private static string? Arg(string[] args, int i) => args.Length > i ? args[i] : null;

    private static string Ask(string prompt, string fallback)
    {
        Console.Write(fallback.Length > 0 ? $"{prompt} [{fallback}]: " : $"{prompt}: ");
        var line = Console.ReadLine();
        if (Console.IsInputRedirected) Console.WriteLine();
        return string.IsNullOrWhiteSpace(line) ? fallback : line.Trim();
    }

    private static void Step(string text) => Console.WriteLine("» " + text);
}
