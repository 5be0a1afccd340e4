using System.Diagnostics;
using System.IO;
using MelroZo.WebFilter.Contracts;

namespace MelroZo.WebFilter.Admin;

/// <summary>Güncelleme manifestini okur, Setup'ı indirir ve yönetici onayıyla başlatır.</summary>
public static class RemoteUpdateService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    public static async Task<(RemoteUpdateManifest? manifest, string? err)> TryFetchAsync(CancellationToken ct = default)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(15));
            var manifest = RemoteUpdateManifest.Parse(await Http.GetStringAsync(RemoteUpdateManifest.DefaultManifestUrl, cts.Token));
            return manifest == null ? (null, "Güncelleme bilgisi okunamadı.") : (manifest, null);
        }
        catch (Exception ex)
        {
            return (null, "Güncelleme sunucusuna ulaşılamadı: " + ex.Message);
        }
    }

    public static async Task<string> DownloadSetupAsync(RemoteUpdateManifest manifest, IProgress<double>? progress)
    {
        var dir = Path.Combine(Path.GetTempPath(), "MelroZoWebFiltre");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, $"MelroZo.WebFilter.Setup-{manifest.Version}.exe");

        using var resp = await Http.GetAsync(manifest.SetupUrl, HttpCompletionOption.ResponseHeadersRead);
        resp.EnsureSuccessStatusCode();
        var total = resp.Content.Headers.ContentLength ?? 0;
        await using var src = await resp.Content.ReadAsStreamAsync();
        await using var dst = File.Create(path);
        var buffer = new byte[81920];
        long done = 0;
        int n;
        while ((n = await src.ReadAsync(buffer)) > 0)
        {
            await dst.WriteAsync(buffer.AsMemory(0, n));
            done += n;
            if (total > 0)
                progress?.Report(done * 100.0 / total);
        }

        return path;
    }

    public static void LaunchSetup(string path)
        => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, Verb = "runas" });

    public static async Task<(RemoteUpdateManifest? manifest, bool available, string message)> CheckAgainstLocalAsync(CancellationToken ct)
    {
        var (manifest, err) = await TryFetchAsync(ct);
        if (manifest == null)
            return (null, false, err ?? "Güncelleme sunucusuna ulaşılamadı.");
        var local = AppVersion.Current;
        return RemoteUpdateManifest.IsNewer(manifest.Version, local)
            ? (manifest, true, manifest.Summary(local))
            : (manifest, false, $"Güncel (v{local}) · sunucu v{manifest.Version}");
    }
}
