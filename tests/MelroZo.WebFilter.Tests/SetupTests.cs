using MelroZo.WebFilter.Setup;

namespace MelroZo.WebFilter.Tests;

// SetupEngine writes to the real ProgramData (/usr/share here; CI runs as root): each test saves and restores the files it touches.
public class SetupTests
{
    private static void Restoring(string[] paths, Action act)
    {
        var saved = paths.ToDictionary(p => p, p => File.Exists(p) ? File.ReadAllBytes(p) : null);
        foreach (var p in paths.Where(File.Exists)) File.Delete(p);
        try { act(); }
        finally
        {
            foreach (var (p, bytes) in saved)
                if (bytes is not null) File.WriteAllBytes(p, bytes);
                else if (File.Exists(p)) File.Delete(p);
        }
    }

    private static string? Read(string path, string key) =>
        SetupEngine.TryGetString(SetupEngine.TryReadJsonObject(path), key);

    [Fact]
    public void NormalizeServerRoot_AppendsProductFolderOnce()
    {
        var data = Path.Combine(Path.GetTempPath(), "data");
        Assert.Equal(Path.Combine(data, "MelroZoWebFiltre"), SetupEngine.NormalizeServerRoot(data + Path.DirectorySeparatorChar));
        Assert.Equal(Path.Combine(data, "melrozowebfiltre"), SetupEngine.NormalizeServerRoot(Path.Combine(data, "melrozowebfiltre")));
        Assert.Equal(Path.GetFullPath(SetupEngine.InstallRoot), SetupEngine.NormalizeServerRoot("  "));
    }

    [Fact]
    public void WriteServerListenConfig_DefaultsPort_KeepsListenIpAndOtherKeys()
    {
        var bin = Directory.CreateTempSubdirectory().FullName;
        var data = Path.Combine(SetupEngine.ServerDataDir, "server.json");
        Restoring([data], () =>
        {
            File.WriteAllText(Path.Combine(bin, "server.json"), """{"listenIp":"10.0.0.9","listenPort":4444,"hashrateApiKey":"k1"}""");
            var prev = SetupEngine.ReadServerListenConfig(bin);

            Assert.Equal(33333, SetupEngine.WriteServerListenConfig(bin, 0, "192.168.0.2", prev));
            foreach (var path in new[] { Path.Combine(bin, "server.json"), data })
            {
                Assert.Equal("10.0.0.9", Read(path, "listenIp"));
                Assert.Equal(33333, SetupEngine.TryGetInt(SetupEngine.TryReadJsonObject(path), "listenPort"));
                Assert.Equal("192.168.0.2", Read(path, "ethernetIp"));
                Assert.Equal("k1", Read(path, "hashrateApiKey"));
            }

            // No previous bin file: listenIp falls back to 0.0.0.0, the data folder's key still survives.
            Assert.Equal(4444, SetupEngine.WriteServerListenConfig(bin, 4444, "192.168.0.2", null));
            Assert.Equal("0.0.0.0", Read(data, "listenIp"));
            Assert.Equal("k1", Read(data, "hashrateApiKey"));

            // The Admin saved another address into the copy the server reads: an update starts from it.
            File.WriteAllText(data, """{"listenIp":"192.168.1.10","listenPort":50000,"hashrateApiKey":"k1"}""");
            prev = SetupEngine.ReadServerListenConfig(bin);
            Assert.Equal(50000, SetupEngine.WriteServerListenConfig(bin, SetupEngine.TryGetInt(prev, "listenPort") ?? 0, "192.168.0.2", prev));
            Assert.All(new[] { Path.Combine(bin, "server.json"), data }, path => Assert.Equal(("192.168.1.10", "k1"), (Read(path, "listenIp"), Read(path, "hashrateApiKey"))));
        });
        Directory.Delete(bin, true);
    }

    [Fact]
    public void WriteAdminConnectionConfig_PreservesExistingServerUrlOnlyWhenAsked()
    {
        var admin = Path.Combine(SetupEngine.AdminDataDir, "admin.json");
        Restoring([admin], () =>
        {
            SetupEngine.WriteAdminConnectionConfig("192.168.0.2", 4444, preserveExisting: true);
            Assert.Equal("http://127.0.0.1:4444", Read(admin, "serverUrl"));
            SetupEngine.WriteAdminConnectionConfig("192.168.0.3", 5555, preserveExisting: true);
            Assert.Equal("http://127.0.0.1:4444", Read(admin, "serverUrl"));
            Assert.Equal("192.168.0.3", Read(admin, "ethernetIp"));
            SetupEngine.WriteAdminConnectionConfig("192.168.0.3", 5555, preserveExisting: false);
            Assert.Equal("http://127.0.0.1:5555", Read(admin, "serverUrl"));
        });
    }

    [Fact]
    public void WriteClientConnectionConfig_WritesBothCopies_AndIsReadBackOnUpdate()
    {
        var files = new[] { Path.Combine(SetupEngine.ClientDir, "client.json"), Path.Combine(SetupEngine.ClientDataDir, "client.json") };
        Restoring(files, () =>
        {
            Assert.Equal("Ilk client kurulumu.", SetupEngine.CafeDataPreserveSummary(false));
            SetupEngine.WriteClientConnectionConfig("http://127.0.0.1:33333");
            Assert.All(files, f => Assert.Equal("http://127.0.0.1:33333", Read(f, "serverUrl")));
            Assert.True(SetupEngine.HasExistingClientConfig());
            Assert.StartsWith("Korunan:", SetupEngine.CafeDataPreserveSummary(false));

            // Setup's client flow up to its first Windows-only step: an address on the command line wins, else client.json's.
            string Run(params string[] args)
            {
                var output = new StringWriter();
                var stdout = Console.Out;
                Console.SetOut(output);
                try { Assert.Equal(1, typeof(SetupEngine).Assembly.EntryPoint!.Invoke(null, [args])); }
                finally { Console.SetOut(stdout); }
                return output.ToString();
            }
            Assert.Contains("Sunucu: http://127.0.0.2:4444", Run("client", "127.0.0.2", "4444"));
            Assert.Contains("Sunucu: http://127.0.0.1:33333", Run("client"));
        });
    }

    [Fact]
    public void TryParseServerUrl_HostPortDefaultPortAndInvalid()
    {
        Assert.Equal(("127.0.0.1", 4444), SetupEngine.TryParseServerUrl(" http://127.0.0.1:4444 "));
        Assert.Equal(("localhost", 80), SetupEngine.TryParseServerUrl("http://localhost"));
        Assert.Equal((null, null), SetupEngine.TryParseServerUrl("sunucu"));
        Assert.Equal((null, null), SetupEngine.TryParseServerUrl(""));
    }

    [Fact]
    public void CafeDataPreserveSummary_ServerSide_ListsKeptData()
    {
        Restoring([SetupEngine.ServerDbPath, SetupEngine.LicensePath], () =>
        {
            Assert.StartsWith("Ilk kurulum", SetupEngine.CafeDataPreserveSummary(true));
            Assert.False(SetupEngine.HasExistingServerData());
            Directory.CreateDirectory(SetupEngine.ServerDataDir);
            File.WriteAllText(SetupEngine.LicensePath, "{}");
            Assert.Equal("Korunan: lisans", SetupEngine.CafeDataPreserveSummary(true));
            Assert.True(SetupEngine.HasExistingServerData());
        });
    }

    [Fact]
    public void FindPayload_NeedsAppFolderWithExe()
    {
        var name = "Payload" + Guid.NewGuid().ToString("N");
        var ex = Assert.Throws<DirectoryNotFoundException>(() => SetupEngine.FindPayload(name));
        Assert.Contains("payload eksik", ex.Message);

        // Unpublished Setup (no embedded payload.zip): app folders beside the Setup are used.
        var dir = Path.Combine(AppContext.BaseDirectory, name);
        Directory.CreateDirectory(dir);
        try
        {
            File.WriteAllText(Path.Combine(dir, "readme.txt"), "");
            Assert.Throws<DirectoryNotFoundException>(() => SetupEngine.FindPayload(name));
            File.WriteAllText(Path.Combine(dir, "MelroZo.WebFilter.Server.exe"), "");
            Assert.Equal(dir, SetupEngine.FindPayload(name));
        }
        finally { Directory.Delete(dir, true); }
    }
}
